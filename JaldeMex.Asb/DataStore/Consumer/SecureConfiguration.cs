/*
 * Stores and reads an application's secret in the IXRORIO data store under a name built from the
 * application id. Each call opens its own DataStoreClient and disposes it when done. Any result
 * other than Success is thrown as an InvalidOperationException that carries the store's error
 * message.
 */
namespace JaldeMex.Asb.DataStore.Consumer
{
    using System;
    using System.Security;
    using IXRORIO.Client.DataStore;

    /// <summary>
    /// Application secrets kept in the IXRORIO data store (secret "&lt;applicationId&gt;.ApplicationSecret").
    /// </summary>
    public static class SecureConfiguration
    {
        public static void SetApplicationSecret(string applicationId, SecureString secret)
        {
            using (var client = new DataStoreClient())
            {
                var result = client.SetSecret(SecretName(applicationId), secret);
                if (result.Result != ResultCode.Success)
                {
                    throw new InvalidOperationException(result.ErrorMessage);
                }
            }
        }

        public static SecureString GetApplicationSecret(string applicationId)
        {
            using (var client = new DataStoreClient())
            {
                var result = client.GetSecret(SecretName(applicationId));
                if (result.Result != ResultCode.Success)
                {
                    throw new InvalidOperationException(result.ErrorMessage);
                }

                return result.Value;
            }
        }

        /// <summary>
        /// Example: applicationId "app1" gives "app1.ApplicationSecret". A null id gives just
        /// ".ApplicationSecret", because string concatenation treats null as empty.
        /// </summary>
        private static string SecretName(string applicationId)
        {
            return applicationId + ".ApplicationSecret";
        }
    }
}
