using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using SBOffice;
using SBOfficeCommon;
using SBOfficeSecurity;
using SBUtils;
using SBX509;

namespace DocumentSigner
{
    using DocumentSigner.Exceptions;
    using DocumentSigner.Properties;

    /// <summary>
    /// Encapsulates a digital signature that signs the whole document.
    /// </summary>
    public class Signer
    {
        /// <summary>
        /// This is set once by the constructor and always holds a private key that can sign.
        /// </summary>
        private readonly TElX509Certificate certificate;

        /// <summary>
        /// Initializes a new instance of the <see cref="Signer"/> class.
        /// </summary>
        /// <param name="certificateToUse">
        /// An X509Certificate2 instance containing the certificate and (the corresponding) private key.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when one or more of required arguments are null.
        /// </exception>
        /// <exception cref="InvalidCertificateException">
        /// Thrown when the provided certificate cannot sign or doesn't contain a (matching) private key.
        /// </exception>
        public Signer(X509Certificate2 certificateToUse)
        {
            if (certificateToUse == null)
            { 
                throw new ArgumentNullException(Resources.CertificatesCannotBeNull);
            }

            // The SecureBlackbox license is set before any of its types are constructed, since the
            // certificate conversion below is the first such use.
            __Global.SetLicenseKey(Resources.SecureBlackboxLicenseKey);

            this.certificate = new TElX509Certificate();
            this.certificate.FromX509Certificate2(certificateToUse);

            // CanSign is checked before PrivateKeyExists, so a certificate that fails both reports
            // that it cannot sign.
            if (!this.certificate.CanSign)
            {
                throw new InvalidCertificateException(Resources.CertificateCannotSign);
            }

            if (!this.certificate.PrivateKeyExists)
            {
                throw new InvalidCertificateException(Resources.CertificateDoesNotContainPrivateKey);
            }
        }

        /// <summary>
        /// Sign the document represented by an sourceFileStream.
        /// </summary>
        /// <exception cref="DocumentException">
        /// Thrown when the document can't be signed.
        /// </exception>
        public void SignDocument(Stream sourceFileStream)
        {
            if (sourceFileStream == null)
            { 
                throw new ArgumentNullException(Resources.SourceStreamCannotBeNull);
            }

            // To make sure the stream is readed from the beginning
            sourceFileStream.Seek(0, SeekOrigin.Begin);

            // Disposing the document when this block ends also covers the throw paths below, so an
            // unsignable or unsupported file still releases its handle on the stream.
            using (var document = new TElOfficeDocument())
            {
                document.Open(sourceFileStream);

                // Signability is checked before format, so an unsignable document always raises
                // DocumentCannotBeSigned, even when its format would also be unsupported.
                if (!document.Signable)
                {
                    throw new DocumentException(Resources.DocumentCannotBeSigned);
                }

                switch (document.DocumentFormat)
                {
                    case TSBOfficeDocumentFormat.dfOpenXML:
                        this.SignOpenXMLDocument(document);
                        break;
                    default:
                        // The format enum's name goes into the message; every format other than
                        // Open XML ends here.
                        throw new DocumentException(string.Format(Resources.UnsupportedDocumentTypeX, Enum.GetName(typeof(TSBOfficeDocumentFormat), document.DocumentFormat)));
                }
            }

            // Rewind the stream
            sourceFileStream.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Signs the provided Open XML document using the certificate for this signer.
        /// </summary>
        /// <param name="documentToSign">
        /// The opened document to sign.
        /// </param>
        private void SignOpenXMLDocument(TElOfficeDocument documentToSign)
        {
            using (var handler = new TElOfficeOpenXMLSignatureHandler())
            {
                // The handler must be attached to the document before AddDocument and Sign, which
                // act on the document it belongs to.
                documentToSign.AddSignature(handler, true);
                // AddDocument adds the whole document to the signature's scope, matching the
                // class's whole-document contract.
                handler.AddDocument();
                handler.Sign(this.certificate);
            }
        }
    }
}
