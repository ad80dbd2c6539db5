using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using DocumentSigner.Exceptions;
using DocumentSigner.Properties;
using SBX509;
using Xunit;

namespace DocumentSigner.Tests
{
    public class SignerTests
    {
        [Fact]
        public void ConstructorRefusesNullThenStopsAtTheLicenceCheck()
        {
            Assert.Throws<ArgumentNullException>(() => new Signer(null));
            var refusal = Assert.Throws<InvalidOperationException>(() => new Signer(CreateCertificate()));
            Assert.Contains("licence key is not valid", refusal.Message);
        }

        [Fact]
        public void SignDocumentSignsTheWholeOpenXmlDocumentAndRewinds()
        {
            var certificate = CreateCertificate();
            var stream = CreatePackage("[Content_Types].xml", "word/document.xml");
            CreateSigner(certificate).SignDocument(stream);

            Assert.Equal(0, stream.Position);
            var xml = new XmlDocument();
            using (var archive = new ZipArchive(stream))
            {
                xml.Load(archive.GetEntry("_xmlsignatures/sig1.xml").Open());
            }

            var signature = new SignedXml(xml);
            signature.LoadXml(xml.DocumentElement);
            Assert.True(signature.CheckSignature(certificate, true));
            Assert.Contains("URI=\"/word/document.xml\"", xml.GetElementsByTagName("Manifest")[0].OuterXml);
        }

        [Fact]
        public void SignDocumentRefusesNullUnsignableAndUnsupportedDocuments()
        {
            var signer = CreateSigner(CreateCertificate());
            Assert.Throws<ArgumentNullException>(() => signer.SignDocument(null));
            var unsignable = Assert.Throws<DocumentException>(() => signer.SignDocument(new MemoryStream(new byte[] { 1, 2, 3 })));
            Assert.Equal(Resources.DocumentCannotBeSigned, unsignable.Message);
            var unsupported = Assert.Throws<DocumentException>(() => signer.SignDocument(CreatePackage("mimetype")));
            Assert.Contains("dfOpenDocument", unsupported.Message);
        }

        private static X509Certificate2 CreateCertificate()
        {
            var request = new CertificateRequest("CN=Test", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        }

        // Starts behind the licence check: sets the certificate as the constructor would.
        private static Signer CreateSigner(X509Certificate2 certificate)
        {
            var signer = (Signer)RuntimeHelpers.GetUninitializedObject(typeof(Signer));
            var converted = new TElX509Certificate();
            converted.FromX509Certificate2(certificate);
            typeof(Signer).GetField("certificate", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(signer, converted);
            return signer;
        }

        private static MemoryStream CreatePackage(params string[] partNames)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var partName in partNames)
                {
                    archive.CreateEntry(partName);
                }
            }

            return stream;
        }
    }
}
