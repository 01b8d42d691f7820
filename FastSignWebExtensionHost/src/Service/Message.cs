/*
 * Handles each request the caller sends over standard input and output. Read decodes one frame (a
 * 4-byte length followed by that many UTF-8 bytes of JSON), ProcessMessage dispatches on the
 * action field to a FastActiveX.Signature built by Signature.InitSignature, and Write frames the
 * reply the same way. Signing outcomes travel as a ResultSignDTO inside a SendMessageDTO that
 * echoes the request's tabID and WindowID. Signature also converts between base64 gzip payloads
 * and MSXML DOMDocument60 objects, and Version reports the versions of the component, this
 * executable and the extension.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using FastActiveX;
using FastSignWebExtensionHost.DTO;
using MSXML2;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static System.Array;
using static System.BitConverter;
using static System.Console;
using static System.Reflection.Assembly;
using static System.Text.Encoding;
using Convert = System.Convert;



namespace FastSignWebExtensionHost.Service
{
    class Message
    {
        internal static TraceSwitch swt = new TraceSwitch("FastActiveXLog", "Logger du composant FastActiveX");
        /// <summary>
        /// Event-log listener shared by every call to ProcessMessage, which reattaches it on each
        /// request.
        /// </summary>
        private static EventLogTraceListener eventLog = new EventLogTraceListener("FastSignature.net");

        /// <summary>
        /// Writes at warning level through whichever Trace listeners are attached; any failure is
        /// ignored so logging can't interrupt a request.
        /// </summary>
        public static void logVerbose(string data)
        {
            try
            {
                Trace.TraceWarning(data);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the JSON reply for one request, or null when action is null or unknown or the
        /// dispatch itself throws. Each signing case starts from an error result and replaces it
        /// only if every step succeeds, so a failed signature still yields a reply carrying
        /// whatever document id had been read.
        /// </summary>
        public static string ProcessMessage(JObject data)
        {
            // Clearing first leaves the event-log listener as the only one attached, even after
            // earlier calls.
            Trace.Listeners.Clear();
            if (Trace.Listeners.Contains(eventLog) == false)
            {
                try
                {
                    Trace.Listeners.Add(eventLog);
                }
                catch(Exception) { }
            }
            Trace.AutoFlush = false;

            ActiveXDTO fastActiveX = null;
            FastActiveX.Signature oSig = null;
            DOMDocument60 oXmlIn = null;
            string idDoc = null;
            string action = data["action"].Value<string>();
            // tabID and WindowID are optional and default to empty; they are copied into the reply
            // so the caller can route it back.
            string tabID = data["tabID"] != null ? data["tabID"].Value<string>() : "";
            string WindowID = data["WindowID"] != null ? data["WindowID"].Value<string>() : "";

            try
            {
                if (action != null)
                {
                    switch (action)
                    {
                        // Needs webExtensionVersion in the request; the three versions come back
                        // as one text message.
                        case "FAST_version":
                            {
                                return JsonConvert.SerializeObject
                                (
                                    new SendMessageDTO()
                                    {
                                        Type = "FAST_getVersion",
                                        Message = Version.GetCurrentVersionAllApps(data["webExtensionVersion"].Value<string>()),
                                        TabID = tabID,
                                        WindowID = WindowID
                                        
                                    }
                                );
                            }

                        case "FAST_signPES":
                            {
                                // Default reply kept when any later step throws: no result and
                                // code 0x1.
                                ResultSignDTO result = new ResultSignDTO()
                                {
                                    Result = null,
                                    RetourCODE = "0x1",
                                    RetourComment = "erreur lors de la signature XADES du fichier"
                                };
                                try
                                {
                                    fastActiveX = data["fastActiveX"].ToObject<ActiveXDTO>();
                                    oSig = Signature.InitSignature(fastActiveX);
                                    idDoc = fastActiveX.NODEREF_ID;
                                    DOMDocument60 returnValue;
                                    // With no hashData the whole PES document is signed; otherwise
                                    // hashData, itself a JSON string of string pairs, is
                                    // deserialized and passed to signerBordereauxHash.
                                    if (string.IsNullOrEmpty((string)data["hashData"]))
                                    {

                                        // PESGZIP, when present, takes priority over the
                                        // domDocument60 object; for example an empty PESGZIP with
                                        // domDocument60 LoadXML set to "<x/>" loads that text
                                        // directly.
                                        oXmlIn = string.IsNullOrEmpty(fastActiveX.PESGZIP) ? Signature.InitDOMDocument60(data["domDocument60"].ToObject<DOMDocument60DTO>()) : Signature.InitDOMDocument60(fastActiveX.PESGZIP);
                                        returnValue = oSig.signerPES(ref oXmlIn);
                                    }
                                    else
                                    {
                                        var hashData = JsonConvert.DeserializeObject<Dictionary<string, string>>((string)data["hashData"]);
                                        returnValue = oSig.signerBordereauxHash(hashData);
                                    }
                                    var xml = returnValue == null ? null : returnValue.xml;
                                    // Only the hash path compresses its output: its XML is gzipped
                                    // and then base64-encoded, while the whole-document path
                                    // returns the XML text as it is.
                                    if (xml != null && !string.IsNullOrEmpty((string)data["hashData"]))
                                    {
                                        xml = Convert.ToBase64String(Signature.Zip(returnValue.xml));
                                    }
                                    // RetourCODE and RetourCOMMENT come from the component, so its
                                    // own status codes reach the caller even when no exception was
                                    // thrown.
                                    result = new ResultSignDTO()
                                    {
                                        RetourCODE = oSig.RetourCODE,
                                        RetourComment = oSig.RetourCOMMENT,
                                        Result = xml
                                    };
                                }
                                catch (Exception e)
                                {
                                    // The exception is logged and the default error result is
                                    // still returned.
                                    logVerbose(e.ToString());
                                }
                                return JsonConvert.SerializeObject
                                (
                                    new SendMessageDTO()
                                    {
                                        Type = "FAST_getSignPES",
                                        Message = result,
                                        DocumentID = idDoc,
                                        TabID = tabID,
                                        WindowID = WindowID
                                        
                                    }
                                );
                            }
                        // Signs with hashData as received and the request's InitListID; the reply
                        // carries the same FAST_getSignPES type as the PES case.
                        case "FAST_signPLACE":
                            {

                                ResultSignDTO result = new ResultSignDTO()
                                {
                                    Result = null,
                                    RetourCODE = "0x1",
                                    RetourComment = "erreur lors de la signature XADES du fichier"
                                };
                                try
                                {
                                    fastActiveX = data["fastActiveX"].ToObject<ActiveXDTO>();
                                    oSig = Signature.InitSignature(fastActiveX);
                                    idDoc = fastActiveX.NODEREF_ID;
                                    logVerbose("this");
                                    logVerbose(fastActiveX.FILENAME);



                                    DOMDocument60 returnValue = oSig.signPLACE((string)data["hashData"],fastActiveX.InitListID);

                                    string xml = null;

                                    // A non-null document is always gzipped and base64-encoded
                                    // here, unlike the whole-document PES case.
                                    if (returnValue != null)
                                    {
                                        xml = Convert.ToBase64String(Signature.Zip(returnValue.xml));
                                    }
                                    result = new ResultSignDTO()
                                    {
                                        RetourCODE = oSig.RetourCODE,
                                        RetourComment = oSig.RetourCOMMENT,
                                        Result = xml
                                    };
                                }
                                catch (Exception e)
                                {
                                    logVerbose(e.ToString());
                                }
                                return JsonConvert.SerializeObject
                                (
                                    new SendMessageDTO()
                                    {
                                        Type = "FAST_getSignPES",
                                        Message = result,
                                        DocumentID = idDoc,
                                        TabID = tabID,
                                        WindowID = WindowID
                                        
                                    }
                                );
                            }

                        // signPKCS7 takes no arguments; the reply's Result is read from
                        // PdfHashB64Signe afterwards.
                        case "FAST_signPKCS7":
                            {
                                ResultSignDTO result = new ResultSignDTO()
                                {
                                    Result = null,
                                    RetourCODE = "0x1",
                                    RetourComment = "erreur lors de la signature PKCS7 du fichier"
                                };
                                // Any exception leaves the default error result unchanged, and
                                // here nothing is logged.
                                try
                                {
                                    fastActiveX = data["fastActiveX"].ToObject<ActiveXDTO>();
                                    idDoc = fastActiveX.NODEREF_ID;
                                    DOMDocument60DTO domDocumentDTO = data["domDocument60"].ToObject<DOMDocument60DTO>();
                                    oSig = Signature.InitSignature(fastActiveX);
                                    oXmlIn = Signature.InitDOMDocument60(domDocumentDTO);

                                    oSig.signPKCS7();
                                    result = new ResultSignDTO()
                                    {
                                        Result = oSig.PdfHashB64Signe,
                                        RetourCODE = oSig.RetourCODE,
                                        RetourComment = oSig.RetourCOMMENT
                                    };
                                }
                                catch (Exception) {}
                                return JsonConvert.SerializeObject
                                (
                                    new SendMessageDTO()
                                    {
                                        Type = "FAST_getSignPKCS7",
                                        Message = result,
                                        DocumentID = idDoc,
                                        TabID = tabID,
                                        WindowID = WindowID
                                        
                                    }
                                );
                            }
                        // Fetches the non-repudiation certificate and replies with
                        // PublicKeyB64UsedToSign; on failure Message is an empty string rather
                        // than a ResultSignDTO.
                        case "FAST_signCertificate":
                            {
                                SendMessageDTO result = new SendMessageDTO()
                                {
                                    Type = "FAST_getSignCertificate",
                                    Message = "",
                                    TabID = tabID,
                                    WindowID = WindowID
                                    
                                };
                                try
                                {
                                    fastActiveX = data["fastActiveX"].ToObject<ActiveXDTO>();
                                    oSig = Signature.InitSignature(fastActiveX);
                                    oSig.getNonRepudiationCertificate();
                                    result = new SendMessageDTO()
                                    {
                                        Type = "FAST_getSignCertificate",
                                        Message = oSig.PublicKeyB64UsedToSign,
                                        TabID = tabID,
                                        WindowID = WindowID
                                    };
                                }
                                catch (Exception e)
                                {
                                    logVerbose(e.ToString());
                                }
                                return JsonConvert.SerializeObject
                                (
                                    result
                                );
                            }
                        // Unknown actions produce no reply object; Main still passes the null on
                        // to Write.
                        default:
                            return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception oEx)
            {
                // Catches what the cases don't handle themselves, such as a failure while building
                // the version message; the request then gets no reply object.
                logVerbose("Error in message sending process : " + oEx.Message);
                return null;
            }

        }

        /// <summary>
        /// Reads one length-prefixed frame from standard input and parses it as a JSON object. The
        /// 4-byte prefix is read with BitConverter, so it follows the machine's byte order, which
        /// matches the least-significant-first bytes Write emits on a little-endian machine.
        /// Example: bytes 2C 01 00 00 give a length of 300.
        /// </summary>
        public static JObject Read()
        {
            logVerbose("begin to read message");
            InputEncoding = UTF8;
            Stream standardInput = OpenStandardInput();
            int length = 0;
            byte[] bytes = new byte[4];
            standardInput.Read(bytes, 0, 4);
            length = (ToInt32(bytes, 0));

            StringBuilder input = new StringBuilder();
            // Reads in chunks of up to 4096 bytes, never past the announced length, so the next
            // frame's bytes stay in the stream.
            byte[] buffer = new byte[4096];
            char[] chars = new char[buffer.Length];
            // A stateful Decoder keeps a UTF-8 sequence that is split across two chunks intact;
            // decoding each chunk on its own would corrupt such characters.
            Decoder decoder = UTF8.GetDecoder();
            int remaining = length;
            while (remaining > 0)
            {
                int cnt = standardInput.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                // A zero read means the stream ended early; the text gathered so far is parsed as
                // it is.
                if (cnt <= 0)
                {
                    break;
                }
                input.Append(chars, 0, decoder.GetChars(buffer, 0, cnt, chars, 0));
                remaining -= cnt;
            }
            JObject result = JsonConvert.DeserializeObject<JObject>(input.ToString());
            logVerbose("done to read message");

            return result;
        }

        /// <summary>
        /// Writes one frame to standard output: the compact JSON text as UTF-8, preceded by its
        /// byte length as 4 bytes, least significant first. Example: 300 bytes of JSON are preceded
        /// by 2C 01 00 00.
        /// </summary>
        public static void Write(JToken data)
        {
            OutputEncoding = UTF8;
            // The length counts UTF-8 bytes, not characters; an é adds 2 bytes, for instance.
            byte[] bytes = UTF8.GetBytes(data.ToString(Formatting.None));
            Stream standardOut = OpenStandardOutput();

            standardOut.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
            standardOut.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
            standardOut.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
            standardOut.WriteByte((byte)((bytes.Length >> 24) & 0xFF));

            standardOut.Write(bytes, 0, bytes.Length);
            // Flushing sends the frame immediately, so the reader is not left waiting for the
            // reply.
            standardOut.Flush();

        }

        /// <summary>
        /// Reinterprets text: its bytes in the system default encoding are decoded as UTF-8. This
        /// turns UTF-8 that was misread as a single-byte code page back into the right characters,
        /// for example Ã© becomes é under Windows-1252; text that is not such a misreading may come
        /// out altered.
        /// </summary>
        public static string EncodeUTF8(string value)
        {
            byte[] bytes = Encoding.Default.GetBytes(value);
            return Encoding.UTF8.GetString(bytes);
        }
    }
    class Signature
    {
        /// <summary>
        /// Builds a new FastActiveX.Signature from the request, copying the DTO's values onto it
        /// one by one; string values pass through unchanged except QcstatementEnabled and FILENAME.
        /// </summary>
        public static FastActiveX.Signature InitSignature(ActiveXDTO dto)
        {

            FastActiveX.Signature oSig = new FastActiveX.Signature();
            oSig.ClaimedRole = dto.ClaimedRole;
            oSig.GetCertificateMode = dto.GetCertificateMode;
            oSig.CertAccepted = dto.CertAccepted;
            oSig.PublicKeyB64Auth = dto.PublicKeyB64Auth;
            oSig.URL = dto.URL;
            oSig.SIGNATURE_UNITAIRE = dto.SIGNATURE_UNITAIRE;
            oSig.SESSION_ID = dto.SESSION_ID;
            oSig.PdfHashB64ToSign = dto.PdfHashB64ToSign;
            // initListID is called only for a non-empty id.
            if (!string.IsNullOrEmpty(dto.InitListID))
            {
                oSig.initListID(dto.InitListID);
            }
           
            // Only the text true, in any case, enables QC statements; null, empty or any other
            // value gives false.
            if(!string.IsNullOrEmpty(dto.QcstatementEnabled) && dto.QcstatementEnabled.ToLower() == "true")
            {
                oSig.QcstatementEnabled = true;
            }
            else
            {
                oSig.QcstatementEnabled = false;
            }
            oSig.NODEREF_ID = dto.NODEREF_ID;
            // Non-empty file names get the same UTF-8 repair as EncodeUTF8; null and empty names
            // pass through as they are.
            if (dto.FILENAME != null && dto.FILENAME.Length > 0)
            {
                byte[] bytes = Encoding.Default.GetBytes(dto.FILENAME);
                oSig.FILENAME = Encoding.UTF8.GetString(bytes);
            }
            else
            {
                oSig.FILENAME = dto.FILENAME;
            }

            oSig.MIMETYPE = dto.MIMETYPE;
            oSig.POST_ENABLED = dto.POST_ENABLED;
            oSig.DigestAlgorithmChoice = dto.DigestAlgorithmChoice;
            oSig.City = dto.City;
            oSig.PostalCode = dto.PostalCode;
            oSig.OSVersion = dto.OSVersion;
            oSig.Navigator = dto.Navigator;
            oSig.Description = dto.Description;
            oSig.Oid = dto.Oid;
            oSig.Spuri = dto.Spuri;
            oSig.PolicyHashAlgorithm = dto.PolicyHashAlgorithm;
            oSig.PolicyHashValue = dto.PolicyHashValue;
            
            // The console window title is handed to the component as the program name.
            oSig.ProgramName = System.Console.Title;

            return oSig;
        }
        /// <summary>
        /// Creates a DOMDocument60 with the DTO's whitespace and async settings; loadXML runs only
        /// when LoadXML has text, so an empty value returns an empty document.
        /// </summary>
        public static DOMDocument60 InitDOMDocument60(DOMDocument60DTO dto)
        {
            DOMDocument60 oRetour = new DOMDocument60();
            oRetour.preserveWhiteSpace = dto.PreserveWhiteSpace;
            oRetour.async = dto.Async;
            if (!string.IsNullOrEmpty(dto.LoadXML))
            {
                oRetour.loadXML(dto.LoadXML);
            }
            return oRetour;
        }

        /// <summary>
        /// Loads a DOMDocument60 from base64 text of gzipped UTF-8 XML: decode, decompress, then
        /// loadXML. Whitespace is preserved and loading is synchronous, so the document is ready
        /// when this returns; null or empty input yields an empty document.
        /// </summary>
        public static DOMDocument60 InitDOMDocument60(string gzip)
        {
          
            DOMDocument60 oRetour = new DOMDocument60();
            oRetour.preserveWhiteSpace = true;
            oRetour.async = false;
            if (!string.IsNullOrEmpty(gzip))
            {
                byte[] xmlZip = Convert.FromBase64String(gzip);
                oRetour.loadXML(Unzip(xmlZip));
            }
            return oRetour;
        }
        
        /// <summary>
        /// Decompresses gzip bytes fully in memory and decodes them as UTF-8, the inverse of Zip.
        /// </summary>
        public static string Unzip(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                {

                    CopyTo(gs, mso);
                }
                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }

        /// <summary>
        /// Compresses the UTF-8 bytes of str into gzip format.
        /// </summary>
        public static byte[] Zip(string str)
        {
            using (var msi = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var mso = new MemoryStream())
            {
                // The GZipStream must be disposed before mso.ToArray, because disposing writes the
                // final compressed block and the gzip trailer; reading any earlier would give
                // truncated data.
                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                {
                    CopyTo(msi, gs);
                }
                return mso.ToArray();
            }
        }

        /// <summary>
        /// Copies src to dest in 4096-byte chunks until Read returns 0 at the end of src; dest is
        /// neither flushed nor closed here.
        /// </summary>
        public static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

    }

    class Version
    {
        /// <summary>
        /// Returns the file version of this executable's assembly file.
        /// </summary>
        public static string GetCurrentVersionApp()
        {
            return FileVersionInfo.GetVersionInfo(GetExecutingAssembly().Location).FileVersion;
        }

        public static string GetCurrentVersionAllApps(string webExtensionVersion)
        {
            // A new Signature object is created only to ask the component for its version; the
            // three versions are joined with newline characters.
            return $"FastActiveX.dll version : {new FastActiveX.Signature().getVersion()} \nC# App desktop version : {GetCurrentVersionApp()} \nWeb extension version : {webExtensionVersion}";
        }
    }

}
