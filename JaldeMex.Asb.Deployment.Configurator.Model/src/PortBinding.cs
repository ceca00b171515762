using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using JaldeMex.Asb.Deployment.Certificate.Management;
using System.Security.Cryptography.X509Certificates;
using JaldeMex.Asb.Core;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    /// <summary>
    /// Provides methods for dealing with ports and their bindings.
    /// Includes the binding endpoint, certificate and private key to create and bind.
    /// </summary>
    public class PortBinding
    {
        /// <summary>
        /// Certificates bound to ports are looked up and removed in the local machine's or current
        /// user's personal store, chosen by StoreLocation.
        /// </summary>
        private const StoreName PortBindingStore = StoreName.My;

        /// <summary>
        /// Snapshot of every SSL binding taken once at construction; bindings made or deleted later
        /// are not seen by this instance.
        /// </summary>
        private readonly IEnumerable<BoundCert> boundCerts;

        //Check for and delete port binding and certificate 
        private readonly IPEndPoint deviceEndpoint;

        /// <summary>
        /// Initializes a new instance of the PortBinding class with a specified URI and StoreLocation
        /// </summary>
        /// <param name="uri">Binding address</param>
        /// <param name="storeLocation">The local certificate store to connect to. The default is LocalMachine</param>
        public PortBinding(Uri uri, StoreLocation storeLocation)
        {
            BindingAddress = uri;
            StoreLocation = storeLocation;
            boundCerts = HttpUtilities.QueryServiceSslCertificates();
            deviceEndpoint = new IPEndPoint(IPAddress.Parse(BindingAddress.Host), BindingAddress.Port);
        }

        /// <summary>
        /// Initializes a new instance of the PortBinding class with a specified URI
        /// </summary>
        /// <param name="uri">Binding address</param>
        public PortBinding(Uri uri)
            : this(uri, StoreLocation.LocalMachine)
        {
        }

        /// <summary>
        /// Initializes a new instance of the PortBinding class with a specified port binding
        /// </summary>
        /// <param name="portBinding">Binding address</param>
        public PortBinding(string portBinding)
            : this(new Uri(portBinding, UriKind.Absolute))
        {
        }

        /// <summary>
        /// Initializes a new instance of the PortBinding class with a specified port
        /// </summary>
        /// <param name="port">Binding address</param>
        public PortBinding(int port)
            : this(UriHelper.CreateUri(Uri.UriSchemeHttps, IPAddress.Any, port))
        {
        }

        /// <summary>
        /// Gets the bound certificate.
        /// </summary>
        /// <value>
        /// The bound certificate.
        /// </value>
        public BoundCert BoundCert
        {
            get
            {
                // The Any check only skips the lambda on an empty snapshot; SingleOrDefault would
                // return null there as well.
                if (boundCerts.Any())
                {
                    // SingleOrDefault throws if two snapshot entries share this endpoint, so at
                    // most one binding per address and port is expected.
                    return boundCerts.SingleOrDefault(x => x.EndPoint.Equals(deviceEndpoint));
                }

                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether is port bound based on bindingAddress.
        /// </summary>
        public bool IsPortBound
        {
            get
            {
                return BoundCert != null;
            }
        }

        /// <summary>
        /// Gets the port binding certificate, if settings have a certificate name, and it exist in the store.
        /// </summary>
        public X509Certificate2 PortBindingCertificate
        {
            get
            {
                if (BoundCert == null)
                {
                    return null;
                }

                // The binding stores only a hash, so the certificate is found by comparing hashes
                // across the store; two store entries with the same hash make SingleOrDefault
                // throw.
                return X509Utilities.FindCertificates(StoreName.My, StoreLocation)
                    .SingleOrDefault(x => x.GetCertHash().SequenceEqual(BoundCert.GetCertificateHash()));
            }
        }

        /// <summary>
        /// Gets a value indicating whether is port bound based on bindingAddress certificate exuberantly.
        /// </summary>
        public bool IsPortBoundCertificateExist
        {
            get
            {
                return PortBindingCertificate != null;
            }
        }

        /// <summary>
        /// Gets the name of the port binding certificate.
        /// </summary>
        public string CertificateName
        {
            get
            {
                // An empty string, not null, is returned when there is no binding or its
                // certificate is not in the store.
                var nameofCertChain = string.Empty;

                if (BoundCert == null)
                {
                    return nameofCertChain;
                }

                if (PortBindingCertificate == null)
                {
                    return nameofCertChain;
                }

                // The chain is built twice, once for the check and once for the names; with an
                // empty chain the result stays empty.
                if (X509Utilities.GetCertificateChain(PortBindingCertificate).Any())
                {
                    nameofCertChain = string.Join(", ", X509Utilities.GetCertificateChain(PortBindingCertificate)
                        .Select(x => x.FriendlyName));
                }

                return nameofCertChain;
            }
        }

        /// <summary>
        /// One shared cache for all static helpers; it is replaced whenever a different address is
        /// asked for, so alternating addresses rebuild it and rescan the bindings each time.
        /// </summary>
        private static PortBinding CachedPortBinding { get; set; }

        private Uri BindingAddress { get; set; }

        private StoreLocation StoreLocation { get; set; }

        /// <summary>
        /// Determines whether is port bound based on bindingAddress.
        /// </summary>
        /// <param name="bindingAddress">The binding address.</param>
        /// <returns>any certificate bound to the endPoint</returns>
        public static bool IsBindingAddressPortBound(Uri bindingAddress)
        {
            // Uri inequality compares the address, so an equal Uri reuses the cached binding
            // snapshot, which may be stale if bindings changed since it was built.
            if ((CachedPortBinding == null) || (CachedPortBinding.BindingAddress != bindingAddress))
            {
                CachedPortBinding = new PortBinding(bindingAddress);
            }

            return CachedPortBinding.IsPortBound;
        }

        /// <summary>
        /// Determines whether is port bound based on bindingAddress.
        /// </summary>
        /// <param name="bindingAddress">The binding address.</param>
        /// <returns>any certificate bound to the endPoint</returns>
        public static bool IsBindingAddressPortBound(string bindingAddress)
        {
            return IsBindingAddressPortBound(new Uri(bindingAddress, UriKind.Absolute));
        }

        /// <summary>
        /// Determines whether is port bound based on bindingAddress certificate exuberantly.
        /// </summary>
        /// <param name="bindingAddress">The binding address.</param>
        /// <returns>
        /// any certificate bound to the endPoint. If any certificate is bound then it validates that the bound certificate can be found in the certificate store
        /// </returns>
        public static bool IsBindingAddressPortBoundCertificateExist(Uri bindingAddress)
        {
            if ((CachedPortBinding == null) || (CachedPortBinding.BindingAddress != bindingAddress))
            {
                CachedPortBinding = new PortBinding(bindingAddress);
            }

            return CachedPortBinding.IsPortBoundCertificateExist;
        }

        /// <summary>
        /// Determines whether is port bound based on bindingAddress certificate exuberantly.
        /// </summary>
        /// <param name="bindingAddress">The binding address.</param>
        /// <returns>
        /// any certificate bound to the endPoint. If any certificate is bound then it validates that the bound certificate can be found in the certificate store
        /// </returns>
        public static bool IsBindingAddressPortBoundCertificateExist(string bindingAddress)
        {
            return IsBindingAddressPortBoundCertificateExist(new Uri(bindingAddress, UriKind.Absolute));
        }

        /// <summary>
        /// Gets the binding address binding certificate.
        /// </summary>
        /// <param name="bindingAddress">The binding address.</param>
        /// <returns>binding certificate associated with a port</returns>
        public static IBindingCertificate GetBindingAddressBindingCertificate(Uri bindingAddress)
        {
            if ((CachedPortBinding == null) || (CachedPortBinding.BindingAddress != bindingAddress))
            {
                CachedPortBinding = new PortBinding(bindingAddress);
            }

            // The wrapper is created even when no certificate is found, so callers can receive a
            // BindingCertificate holding null.
            return new BindingCertificate(CachedPortBinding.PortBindingCertificate);
        }

        /// <summary>
        /// Determines whether [is certificate chain bound with ancestor certificate subject name].
        /// </summary>
        /// <param name="importedCertificateAuthorities">imported certificate in java or browser based on subjectname.</param>
        /// <returns>
        ///    <c>true</c> if a portBinding certificate exists and none of the certificates in its chain matches an imported certificate authority by hash; otherwise, <c>false</c>.
        /// </returns>
        public bool PortBoundCertificateAncestorMatch(IEnumerable<X509Certificate2> importedCertificateAuthorities)
        {
            if (PortBindingCertificate == null)
            {
                return false;
            }

            // Returns true only when no certificate in the bound chain matches any imported
            // authority by hash; an empty imported list therefore yields true.
            return !X509Utilities.GetCertificateChain(PortBindingCertificate)
                .Any(boundCertificateInChain => importedCertificateAuthorities.Any(x => x.GetCertHash().SequenceEqual(boundCertificateInChain.GetCertHash())));
        }

        /// <summary>
        /// Deletes the port binding and certificate.
        /// </summary>
        /// <param name="certificateSubjectName">Name of the certificate subject</param>
        /// <returns>port binding and certificate status</returns>
        public bool DeletePortBindingAndCertificate(string certificateSubjectName)
        {
            // The subject must match the bound certificate's full subject name ignoring case,
            // otherwise nothing is deleted.
            if (string.IsNullOrEmpty(certificateSubjectName) || (PortBindingCertificate == null) ||
                (!certificateSubjectName.Equals(PortBindingCertificate.SubjectName.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            return DeletePortBindingAndCertificate();
        }

        /// <summary>
        /// Deletes the port binding and certificate.
        /// </summary>
        /// <returns>port binding and certificate status</returns>
        public bool DeletePortBindingAndCertificate()
        {
            if (PortBindingCertificate == null)
            {
                return false;
            }

            // The certificate chain is removed before the binding; PortBindingCertificate is
            // evaluated against the store each time it is read.
            RemovePortBindingCertificate();
            RemovePortBinding();
            return true;
        }

        /// <summary>
        /// Removes the port binding.
        /// </summary>
        public void RemovePortBinding()
        {
            HttpUtilities.DeleteBinding(deviceEndpoint);
        }

        /// <summary>
        /// Removes the port binding certificate.
        /// </summary>
        public void RemovePortBindingCertificate()
        {
            // Removes the whole chain of the bound certificate; a null certificate is passed on if
            // the store no longer holds it.
            X509Utilities.RemoveChainFromStore(PortBindingCertificate);
        }
    }
}
