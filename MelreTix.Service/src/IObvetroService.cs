namespace MelreTix.Service
{
    /// <summary>
    /// The whole service contract that ObvetroService implements: the REST operations and the
    /// SOAP ones.
    /// </summary>
    public interface IObvetroService : IRestService, ISoapService
    {
    }
}
