// A stand-in for SecureBlackbox, which no package registry serves: only the members that
// src/Signer.cs calls. No licence key ships, so its licence check always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using SBOffice;
using SBOfficeCommon;
using SBX509;

namespace SBUtils
{
    /// <summary>
    /// The library-wide calls.
    /// </summary>
    public static class __Global
    {
        /// <summary>
        /// Always refuses: no valid key ships.
        /// </summary>
        public static void SetLicenseKey(string key)
        {
            throw new InvalidOperationException("The SecureBlackbox licence key is not valid.");
        }
    }
}

namespace SBX509
{
    /// <summary>
    /// A certificate converted from an X509Certificate2.
    /// </summary>
    public class TElX509Certificate
    {
        internal X509Certificate2 Certificate { get; private set; }

        /// <summary>
        /// True when no key usage forbids digital signatures.
        /// </summary>
        public bool CanSign
        {
            get
            {
                var usage = this.Certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                return usage == null || usage.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature);
            }
        }

        public bool PrivateKeyExists => this.Certificate.HasPrivateKey;

        public void FromX509Certificate2(X509Certificate2 certificate)
        {
            this.Certificate = certificate;
        }
    }
}

namespace SBOfficeCommon
{
    /// <summary>
    /// The formats of an office document.
    /// </summary>
    public enum TSBOfficeDocumentFormat
    {
        dfUnknown,
        dfOpenXML,
        dfOpenDocument
    }
}

namespace SBOffice
{
    /// <summary>
    /// An office document opened from a stream; disposing it writes the package back.
    /// </summary>
    public class TElOfficeDocument : IDisposable
    {
        internal ZipArchive Package { get; private set; }

        public TSBOfficeDocumentFormat DocumentFormat { get; private set; }

        public bool Signable => this.DocumentFormat != TSBOfficeDocumentFormat.dfUnknown;

        /// <summary>
        /// Opens a ZIP package for update.
        /// </summary>
        public void Open(Stream stream)
        {
            var head = new byte[4];
            stream.Seek(-stream.ReadAtLeast(head, head.Length, false), SeekOrigin.Current);
            if (head.SequenceEqual(new byte[] { 0x50, 0x4B, 3, 4 }))
            {
                this.Package = new ZipArchive(stream, ZipArchiveMode.Update, true);
                this.DocumentFormat = this.Package.GetEntry("[Content_Types].xml") != null ? TSBOfficeDocumentFormat.dfOpenXML
                    : this.Package.GetEntry("mimetype") != null ? TSBOfficeDocumentFormat.dfOpenDocument
                    : TSBOfficeDocumentFormat.dfUnknown;
            }
        }

        public void AddSignature(SBOfficeSecurity.TElOfficeOpenXMLSignatureHandler handler, bool ownsHandler)
        {
            handler.Document = this;
        }

        public void Dispose()
        {
            this.Package?.Dispose();
        }
    }
}

namespace SBOfficeSecurity
{
    /// <summary>
    /// Signs the parts of an Open XML package with an XML-DSig signature.
    /// </summary>
    public class TElOfficeOpenXMLSignatureHandler : IDisposable
    {
        private readonly Dictionary<string, byte[]> scope = new Dictionary<string, byte[]>();

        internal TElOfficeDocument Document { get; set; }

        /// <summary>
        /// Puts every part of the document into the signature's scope.
        /// </summary>
        public void AddDocument()
        {
            foreach (var part in this.Document.Package.Entries)
            {
                using (var content = part.Open())
                {
                    this.scope["/" + part.FullName] = SHA256.HashData(content);
                }
            }
        }

        /// <summary>
        /// Signs a manifest of the parts in scope into _xmlsignatures/sig1.xml.
        /// </summary>
        public void Sign(TElX509Certificate certificate)
        {
            var xml = new XmlDocument();
            var manifest = xml.AppendChild(xml.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl));
            foreach (var part in this.scope)
            {
                var partReference = new Reference(part.Key) { DigestValue = part.Value };
                manifest.AppendChild(xml.ImportNode(partReference.GetXml(), true));
            }

            var signature = new SignedXml(xml) { SigningKey = certificate.Certificate.GetRSAPrivateKey() };
            signature.AddObject(new DataObject { Id = "idPackageObject", Data = xml.ChildNodes });
            signature.AddReference(new Reference("#idPackageObject"));
            signature.KeyInfo.AddClause(new KeyInfoX509Data(certificate.Certificate));
            signature.ComputeSignature();
            using (var writer = new StreamWriter(this.Document.Package.CreateEntry("_xmlsignatures/sig1.xml").Open()))
            {
                writer.Write(signature.GetXml().OuterXml);
            }
        }

        public void Dispose()
        {
            this.scope.Clear();
        }
    }
}
