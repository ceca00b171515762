// The certificate factory contract and the signing-certificate contracts, built on this assembly's
// own ICertificate and ICertificateAuthorityProvider, so they live here rather than in JaldeMex.Asb.
namespace JaldeMex.Asb.Deployment.Certificate.Management
{
    using System;
    using System.Collections.Generic;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;
    using JaldeMex.Asb.Deployment.Configurator.Model;

    /// <summary>
    /// Finds the server's certificates in the machine stores and gives providers that create,
    /// import (PFX file) or look up (by hash) the certificate authority, binding and signing
    /// certificates.
    /// </summary>
    public interface IServerCertificateFactory
    {
        CertificateAuthorityCreateOptions DefaultCertificateAuthorityOptions { get; }

        BindingCertificateCreateOptions DefaultBindingCertificateOptions { get; }

        SigningCertificateCreateOptions DefaultSigningCertificateOptions { get; }

        IEnumerable<ICertificateAuthority> FindCertificateAuthorities(Func<X509Certificate2, bool> predicate);

        IEnumerable<IBindingCertificate> FindBindingCertificates(Func<X509Certificate2, bool> predicate);

        IEnumerable<ISigningCertificate> FindSigningCertificates(Func<X509Certificate2, bool> predicate);

        ICertificateAuthorityProvider GetCertificateAuthorityProvider(CertificateCreateOptions options);

        ICertificateAuthorityProvider GetCertificateAuthorityProvider(string fileName, SecureString password);

        ICertificateAuthorityProvider GetCertificateAuthorityProvider(IEnumerable<byte> certificateHash);

        IBindingCertificateProvider GetBindingCertificateProvider(ICertificateAuthorityProvider certificateAuthorityProvider, CertificateCreateOptions options);

        IBindingCertificateProvider GetBindingCertificateProvider(string fileName, SecureString password);

        IBindingCertificateProvider GetBindingCertificateProvider(IEnumerable<byte> certificateHash);

        ISigningCertificateProvider GetSigningCertificateProvider(ICertificateAuthorityProvider certificateAuthorityProvider, CertificateCreateOptions options);

        ISigningCertificateProvider GetSigningCertificateProvider(string fileName, SecureString password);

        ISigningCertificateProvider GetSigningCertificateProvider(IEnumerable<byte> certificateHash);
    }
}

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    public interface ISigningCertificateProvider
    {
        ISigningCertificate GetSigningCertificate();
    }

    public interface ISigningCertificate : ICertificate
    {
        bool Sign();
    }
}
