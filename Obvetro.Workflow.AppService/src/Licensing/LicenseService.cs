// Stand-in for the missing LicenseService (legacy .lic decryption, License.cs:68). It is not a
// rebuild: it never yields a licence. DecryptLicense always throws, so the License(key,
// encryptedLicense) constructor fails and the tenant is left without a licence. It keeps no key
// and no licence data.
using System;

namespace Obvetro.Workflow.AppService.Licensing
{
    /// <summary>
    /// Stand-in that always refuses to decrypt a licence.
    /// </summary>
    public class LicenseService
    {
        /// <summary>
        /// The encrypted licence; the value is discarded.
        /// </summary>
        public string LicenseEncrypted
        {
            set { }
        }

        /// <summary>
        /// The licence key; the value is discarded.
        /// </summary>
        public string Key
        {
            set { }
        }

        /// <summary>
        /// Always null: no licence is ever decrypted.
        /// </summary>
        public string LicenseDecrypted
        {
            get { return null; }
        }

        /// <summary>
        /// Always throws: this stand-in yields no licence.
        /// </summary>
        public void DecryptLicense()
        {
            throw new NotSupportedException("LicenseService is a stand-in and yields no licence.");
        }
    }
}
