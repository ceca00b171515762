namespace JaldeMex.Asb.Deployment.Certificate.Management
{
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// What a new certificate is made of: the name (subject "CN=name", also the friendly name),
    /// key size, key usages and enhanced key usages, and whether it is a certificate authority.
    /// </summary>
    public class CertificateCreateOptions
    {
        public CertificateCreateOptions(string name)
        {
            this.Name = name;
            this.KeySize = 2048;
        }

        public string Name { get; }

        public string SubjectName => "CN=" + this.Name;

        public int KeySize { get; set; }

        public bool IsCertificateAuthority { get; protected set; }

        public X509KeyUsageFlags KeyUsages { get; protected set; }

        public IList<string> EnhancedKeyUsages { get; } = new List<string>();
    }

    public class CertificateAuthorityCreateOptions : CertificateCreateOptions
    {
        public CertificateAuthorityCreateOptions(string name)
            : base(name)
        {
            this.KeySize = 4096;
            this.IsCertificateAuthority = true;
            this.KeyUsages = X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature;
        }
    }

    /// <summary>
    /// TLS server certificate for an HTTPS port binding (server authentication).
    /// </summary>
    public class BindingCertificateCreateOptions : CertificateCreateOptions
    {
        public BindingCertificateCreateOptions(string name)
            : base(name)
        {
            this.KeyUsages = X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment;
            this.EnhancedKeyUsages.Add("1.3.6.1.5.5.7.3.1");
        }
    }

    /// <summary>
    /// Code signing certificate for deployment packages.
    /// </summary>
    public class SigningCertificateCreateOptions : CertificateCreateOptions
    {
        public SigningCertificateCreateOptions(string name)
            : base(name)
        {
            this.KeyUsages = X509KeyUsageFlags.DigitalSignature;
            this.EnhancedKeyUsages.Add("1.3.6.1.5.5.7.3.3");
        }
    }
}
