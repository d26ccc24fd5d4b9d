// Stand-in for the licensing library Zalnonor.Licensing.v1_0, which no registry serves: only the
// members that the caching module calls. No licence is ever valid here and no key is made for it.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Zalnonor.Licensing.v1_0.Product;
using Zalnonor.Licensing.v1_0.Product.DnnCachingProvider;

namespace Zalnonor.Licensing.v1_0
{
    public class LicenseValidator
    {
        static readonly LicenseValidator _instance = new LicenseValidator();

        public static LicenseValidator instance()
        {
            return _instance;
        }

        public void initialize()
        {
        }

        public void registerLicenseContent(Type owner, string licenseContent, Func<string, string> installationIdCallback, Func<ZalnonorLicenseFile, ProductLicenseInfoBase, string> licenseMessageCallback, string licenseKey)
        {
        }

        /// <summary>
        /// The stand-in validates no licence, so no feature is ever licensed.
        /// </summary>
        public bool hasFeatureLicense(string feature, string licenseRetrievalPath, string licenseKey)
        {
            return false;
        }

        /// <summary>
        /// An installation id derived from the connection string: its SHA-256 hash in hex.
        /// </summary>
        public static string default2InstallationIdCallback(string connectionString)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(connectionString ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }
    }

    /// <summary>
    /// Reads a licence file: licenseFile/license with its activation and statement.
    /// </summary>
    public class ZalnonorLicenseFileSerializer
    {
        public ZalnonorLicenseFile Deserialize(string licenseXml)
        {
            using (var reader = new StringReader(licenseXml))
            {
                return (ZalnonorLicenseFile)new XmlSerializer(typeof(ZalnonorLicenseFile)).Deserialize(reader);
            }
        }
    }

    [XmlRoot("licenseFile")]
    public class ZalnonorLicenseFile
    {
        public LicenseElement license;

        public T getProduct<T>() where T : ProductLicenseInfoBase
        {
            return license == null || license.statement == null ? null : license.statement.product as T;
        }
    }

    public class LicenseElement
    {
        public ActivationElement activation;
        public StatementElement statement;
    }

    public class ActivationElement
    {
        [XmlAttribute]
        public string id;
    }

    public class StatementElement
    {
        public ClientElement client;

        [XmlElement("dnnCachingProvider", typeof(DnnCachingProviderLicenseInfo))]
        public ProductLicenseInfoBase product;
    }

    public class ClientElement
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string email;
        [XmlAttribute]
        public string phoneNumber;
    }
}

namespace Zalnonor.Licensing.v1_0.Product
{
    public abstract class ProductLicenseInfoBase
    {
    }
}

namespace Zalnonor.Licensing.v1_0.Product.DnnCachingProvider
{
    public enum DnnCachingProviderEdition
    {
        Standard,
        Enterprise
    }

    public class DnnCachingProviderLicenseInfo : ProductLicenseInfoBase
    {
        public DnnCachingProviderEdition edition;
        public int? portalId;
        public DateTime startDate;
        public bool isTrial;
        public int? numberOfDays;
    }

    /// <summary>
    /// The feature names that the module asks the validator for.
    /// </summary>
    public static class DnnCachingProviderParts
    {
        public static class ViewState
        {
            public const string DbViewStatePersister = "DbViewStatePersister";
            public const string FileViewStatePersister = "FileViewStatePersister";
        }

        public static class OutputCache
        {
            public const string DbOutputCachingProvider = "DbOutputCachingProvider";
            public const string FileOutputCachingProvider = "FileOutputCachingProvider";
            public const string MemoryOutputCachingProvider = "MemoryOutputCachingProvider";
        }
    }
}
