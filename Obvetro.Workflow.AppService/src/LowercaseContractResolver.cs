using Newtonsoft.Json.Serialization;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Writes JSON property names in lower case.
    /// </summary>
    public class LowercaseContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            return propertyName.ToLowerInvariant();
        }
    }
}
