namespace JaldeMex.Asb.Deployment.Core.Model
{
    /// <summary>
    /// A deployment node as the deployment server stores it.
    /// </summary>
    public class DeviceEntity : JaldeMex.Asb.Core.IEntity
    {
        public const string EntityTypeName = "Asb.Deployment.DeviceEntity";

        public string RowVersion { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public string Description { get; set; }

        public string GroupId { get; set; }

        /// <summary>
        /// The application secret the node authenticates with.
        /// </summary>
        public string Secret { get; set; }

        /// <summary>
        /// PEM certificate signing request for the node's binding certificate, or empty for none.
        /// </summary>
        public string CertificateSigningRequest { get; set; }

        /// <summary>
        /// The signed certificate the server returns for the request.
        /// </summary>
        public string CertificateSigningResponse { get; set; }
    }
}
