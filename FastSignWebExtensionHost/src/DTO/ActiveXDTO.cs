/*
 * Plain data holders that Newtonsoft.Json fills from the incoming request and that shape the
 * outgoing replies: ActiveXDTO carries the signing parameters that Signature.InitSignature copies
 * onto a FastActiveX.Signature, DOMDocument60DTO configures and loads an XML document,
 * ResultSignDTO holds a signing outcome, and SendMessageDTO wraps a serialized reply together with
 * the ids echoed back to the caller.
 */
using FastSignWebExtensionHost.Service;
using System;

namespace FastSignWebExtensionHost.DTO
{
    /// <summary>
    /// Every parameter arrives as a string, even flags: QcstatementEnabled counts as true only when
    /// it reads true, ignoring case.
    /// </summary>
    class ActiveXDTO
    {
        public string ClaimedRole { get; set; }
        public string GetCertificateMode { get; set; }
        public string CertAccepted { get; set; }
        public string PublicKeyB64Auth { get; set; }
        public string URL { get; set; }
        public string SIGNATURE_UNITAIRE { get; set; }
        public string SESSION_ID { get; set; }
        public string PdfHashB64ToSign { get; set; }
        public string InitListID { get; set; }
        public string NODEREF_ID { get; set; }
        public string FILENAME { get; set; }
        public string MIMETYPE { get; set; }
        public string POST_ENABLED { get; set; }
        public string DigestAlgorithmChoice { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string OSVersion { get; set; }
        public string WindowsVersion { get; set; }
        public string Navigator { get; set; }
        public string Description { get; set; }
        public string QcstatementEnabled { get; set; }
        public string Oid { get; set; }
        public string Spuri { get; set; }
        public string PolicyHashAlgorithm { get; set; }
        public string PolicyHashValue { get; set; }
        /// <summary>
        /// Base64 text of gzipped XML; when set, the PES case loads the document from it instead of
        /// from the domDocument60 object.
        /// </summary>
        public string PESGZIP { get; set; }
    }
    class DOMDocument60DTO
    {
        public bool PreserveWhiteSpace { get; set; }

        public bool Async { get; set; }

        public string LoadXML { get; set; }
    }

    class ResultSignDTO
    {
        public string Result { get; set; }
        public string RetourCODE { get; set; }
        public string RetourComment { get; set; }
    }

    class SendMessageDTO
    {
        public string Type { get; set; }
        public object Message { get; set; }
        public string DocumentID { get; set; }

        public string TabID { get; set; }

        public string WindowID { get; set; }
    }
}
