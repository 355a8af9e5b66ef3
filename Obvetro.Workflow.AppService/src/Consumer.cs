/*
 * Holds a consumer's key, credentials and identifiers, and packs two permissions into the _access
 * bit field: 1 for programmatic access, 2 for remote authentication.
 */
namespace Obvetro.Workflow.AppService {
  public class Consumer {
    public int _access;

    public string Key { get; set; }

    public string DataInstanceID { get; set; }

    public bool AllowProgrammaticAccess {
      get {
        return (this._access & 1) == 1;
      }
      set {
        // The value is added or subtracted only when the bit changes, so the other bit is left
        // intact; for example, _access 3 set to false here becomes 2.
        if ((this._access & 1) == 1 && !value)
          --this._access;
        else if ((this._access & 1) == 0 && value)
          ++this._access;
      }
    }

    public bool AllowRemoteAuthentication {
      get {
        return (this._access & 2) == 2;
      }
      set {
        if ((this._access & 2) == 2 && !value)
          this._access -= 2;
        else if ((this._access & 2) == 0 && value)
          this._access += 2;
      }
    }

    public string RestrictToIP { get; set; }

    public string UserName { get; set; }

    public string Secret { get; set; }

    public string SID { get; set; }
  }
}
