/*
 * Keeps process-wide signing state in static fields: the chosen signer and authentication
 * certificates, a QC statement flag and a send-certificate flag. It also offers helpers that sign
 * with RSA, DSA or ECDSA keys, verify RSA hashes, convert between base64, hex and bytes, and write
 * XML or streams to files. Certificate lookups open the current user's personal store and choose a
 * certificate through a picker dialog, by email, by subject name or by the base64 of the whole
 * certificate, then store it in a static field. Later calls such as checkQcStatement and the log
 * methods read those fields, so a successful lookup must come first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace FastActiveX
{
    /// <summary>
    /// Utilities methods to sign documents.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Shared scratch buffer for the two certificate log methods; each clears it first, so
        /// after a call it holds only that call's text.
        /// </summary>
        public static StringBuilder sbuilder = new StringBuilder();

        /// <summary>
        /// Set by selectCertificate and by the signataire lookups; checkQcStatement and
        /// logCertificatSignataire dereference it, so it must be non-null before they run.
        /// </summary>
        public static X509Certificate2 certificatSignataire = null;
        /// <summary>
        /// When non-null, it is passed to Signature.getWindowHandle so the email lookup's picker
        /// dialog can be owned by that window.
        /// </summary>
        public static string navigator = null;
        /// <summary>
        /// Only checkQcStatement writes this, and only to true; nothing in this class sets it back
        /// to false.
        /// </summary>
        public static bool qcstatementError = false;

        //Crée une variable témoin afin de savoir si on ajoute ou non la chaine de certification dans le XML
        public static bool certificateToSendWithResponse = false;
        /// <summary>
        /// Filled by any lookup called with certRole.authentification and read by
        /// logCertificatAuthentification.
        /// </summary>
        public static X509Certificate2 certificatAuthentification = null;
        
        /// <summary>
        /// One store object shared by every lookup; each lookup opens it read-only and closes it
        /// again before returning.
        /// </summary>
        static X509Store storeCurrentUser = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        

        /// <summary>
        /// Calculate the signature value from a stream with a specific private key.
        /// </summary>
        /// <param name="st">The stream to sign.</param>
        /// <param name="privateKey">The AsymmetricAlgorithm whcich the signature is based on.</param>
        /// <returns>byte[]: the signature value in bytes.</returns>

        public static byte[] getRSASignatureFromStream(Stream st, AsymmetricAlgorithm privateKey)
        {
            // Create a CspParameters object and specify a key container.
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = "XML_DSIG_RSA_KEY";
            // Create a new RSACryptoServiceProvider object.
            RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider(cspParams);

            // The cast throws InvalidCastException for any key that is not an
            // RSACryptoServiceProvider. SignData reads the stream from its current position,
            // hashes it with SHA-1 and returns a PKCS#1 v1.5 signature.
            return ((RSACryptoServiceProvider)privateKey).SignData(st, new SHA1CryptoServiceProvider());
        }

        /// <summary>
        /// Signs a hash the caller has already computed. Only the exact lowercase names "sha256"
        /// and "sha1" are mapped, so the digest must be the output of that hash: 32 bytes for
        /// sha256 or 20 bytes for sha1.
        /// </summary>
        public static byte[] getRSASignatureFromDigest(byte[] digest, string algorithm, AsymmetricAlgorithm privateKey)
        {
            //Choix de la méthode de hashage
            string hashAlgorithm = "";
            if (algorithm == "sha256")
                hashAlgorithm = "SHA256";
            else if (algorithm == "sha1")
                hashAlgorithm = "SHA1";


            // The formatter needs both the key and the hash name set before CreateSignature. The
            // hash name selects the algorithm identifier embedded in the PKCS#1 padding around the
            // digest.
            RSAPKCS1SignatureFormatter fmt = new RSAPKCS1SignatureFormatter();
            fmt.SetKey(privateKey);
            fmt.SetHashAlgorithm(hashAlgorithm);
            return fmt.CreateSignature(digest);
        }

        /// <summary>
        /// Signs a precomputed digest by reopening the private key's existing key container under
        /// another provider type. Because the container name is reused, the same stored key signs;
        /// only the provider changes, so SHA-256 digests can be signed as well. For "sha256" the
        /// hash name becomes "SHA256", and the digest passed should be 32 bytes.
        /// </summary>
        public static byte[] rsaSign(byte[] digest, string algorithm, AsymmetricAlgorithm asmcle)
        {
            //Choix de la méthode de hashage
            string hashAlgorithm = "";
            if (algorithm == "sha256")
                hashAlgorithm = "SHA256";
            else if (algorithm == "sha1")
                hashAlgorithm = "SHA1";

            // The key must be a CSP-backed RSACryptoServiceProvider, because its container name is
            // read next; any other key type fails this cast.
            RSACryptoServiceProvider key = (RSACryptoServiceProvider)asmcle;

            var aesCspParams = new CspParameters()
            {
                ProviderType = 24, // PROV_RSA_AES, which supports SHA-256 and above
                KeyContainerName = key.CspKeyContainerInfo.KeyContainerName
            };

            RSACryptoServiceProvider c = new RSACryptoServiceProvider(aesCspParams);


            return c.SignHash(digest, hashAlgorithm);
        }

        /// <summary>
        /// Checks an RSA signature over a precomputed digest against a certificate's public key.
        /// VerifyHash returns false when the signature does not match. The cast throws when the
        /// certificate's key is not RSA.
        /// </summary>
        public static bool verify(byte[] digest, byte[] sig, string algorithm, PublicKey publicKey)
        {
            RSACryptoServiceProvider csp = (RSACryptoServiceProvider)publicKey.Key;
            //Choix de la méthode de hashage
            string hashAlgorithm = "";
            if (algorithm == "sha256")
                hashAlgorithm = "SHA256";
            else if (algorithm == "sha1")
                hashAlgorithm = "SHA1";

            // MapNameToOID turns "SHA256" or "SHA1" into the object identifier that VerifyHash
            // compares with the one inside the signature.
            return csp.VerifyHash(digest, CryptoConfig.MapNameToOID(hashAlgorithm), sig);
        }

        /// <summary>
        /// The stream passed as digest is not a hash: SignData reads and hashes the stream from its
        /// current position itself.
        /// </summary>
        public static byte[] dsaSign(Stream digest, AsymmetricAlgorithm asmcle)
        {
            DSACryptoServiceProvider dsaKey = (DSACryptoServiceProvider)asmcle;
           
            return dsaKey.SignData(digest);
        }

        /// <summary>
        /// hashAlgorithm is a selector (1, 256, 384 or 512) for the hash that SignData applies to
        /// the stream. The setting is written onto the caller's key object, so it stays in effect
        /// after this call. The key must be an ECDsaCng, or the cast throws.
        /// </summary>
        public static byte[] ecdsaSign(Stream digest, AsymmetricAlgorithm asmcle, int hashAlgorithm)
        {
            ECDsaCng ecdsaKey = (ECDsaCng)asmcle;
            switch (hashAlgorithm)
            {
                case 1:
                    ecdsaKey.HashAlgorithm = CngAlgorithm.Sha1;
                    break;
                case 256:
                    ecdsaKey.HashAlgorithm = CngAlgorithm.Sha256;
                    break;
                case 384:
                    ecdsaKey.HashAlgorithm = CngAlgorithm.Sha384;
                    break;
                case 512:
                    ecdsaKey.HashAlgorithm = CngAlgorithm.Sha512;
                    break;
                // Unlisted selectors such as 0 or 224 sign with SHA-256 instead of failing.
                default:
                    ecdsaKey.HashAlgorithm = CngAlgorithm.Sha256;
                    break;
            }
            return ecdsaKey.SignData(digest);
        }

        /// <summary>
        /// Convert a base64 string to byte[].
        /// </summary>
        /// <param name="base64">The base64 string</param>
        /// <returns>byte[]: the base64 string converted to byte[]</returns>
        public static byte[] ConvertB64StringToByte(string base64)
        {
            // Throws FormatException when the text is not valid base64.
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Convert a byte[] to string hexadecimal.
        /// </summary>
        /// <param name="ba">The byte[]</param>
        /// <returns>string: the byte[] converted to string hexadecimal</returns>
        public static string ByteArrayToStringHex(byte[] ba)
        {
            // BitConverter yields "0A-FF"; removing the dashes gives uppercase "0AFF".
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>
        /// Convert a byte[] to base64 string.
        /// </summary>
        /// <param name="array">The byte[]</param>
        /// <returns>string: the byte[] converted to base64 string</returns>
        public static string ConvertByteToB64String(byte[] array)
        {
            return Convert.ToBase64String(array);
        }

        /// <summary>
        /// Convert a string hexadecimal to byte[].
        /// </summary>
        /// <param name="hex">The string hexadecimal</param>
        /// <returns>byte[]: the string hexadecimal converted to byte[]</returns>
        public static byte[] ConvertHexToByte(string hex)
        {
            // Parses two characters at every even index: "0AFF" gives 0x0A and 0xFF. With an odd
            // length such as "ABC", Substring(2, 2) runs past the end and throws
            // ArgumentOutOfRangeException.
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        /// <summary>
        /// Ouvre une ihm avec la liste des certificats disponibles. En général la liste retournée est pré filtrée pour exclure les certificats
        /// n'ayant pas d'usage signature (fonction SelectFromCollection de X509Certificate2UI).
        /// </summary>
        public static void selectCertificate()
        {
            Signature.logVerbose("On rentre dans la fonction selectCertificate");
            //Crée un objet certificat
            storeCurrentUser.Open(OpenFlags.ReadOnly);

            // The dialog receives the store's whole collection as this code passes it. On cancel
            // it returns an empty collection, and certificatSignataire keeps whatever value it had
            // before.
            X509Certificate2Collection collec = X509Certificate2UI.SelectFromCollection(storeCurrentUser.Certificates, "Liste des certificats",
             "Choisissez un certificat", X509SelectionFlag.SingleSelection);
            storeCurrentUser.Close();

            if (collec.Count != 0)
            {
                certificatSignataire = collec[0];
            }
            Signature.logVerbose("On quitte la fonction selectCertificate()");
        }

        /// <summary>
        /// Searches time-valid certificates for the email, first as a case-sensitive substring of
        /// the subject DN, then as a case-insensitive substring of an alternative-name extension's
        /// text. The authentication role stores the match directly. The signer role collects only
        /// matches with NonRepudiation usage: one candidate is taken as is, several open a picker.
        /// Returns false for an empty email, when nothing matches, or when the picker is cancelled.
        /// </summary>
        public static bool getUserCertificateByEmail(string emailSignataire, certRole role)
        {
            Signature.logVerbose("On rentre dans la fonction getUserCertificateByEmail");
            bool test = false;
            storeCurrentUser.Open(OpenFlags.ReadOnly);
            if (emailSignataire != null && emailSignataire != "")
            {
                // The signer field is cleared for both roles, so a failed search leaves it null
                // even when only the authentication certificate was sought.
                certificatSignataire = null;
                // Keeps certificates whose validity period includes the current local time;
                // validOnly is false, so the chain is not checked.
                X509Certificate2Collection cert = storeCurrentUser.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

                if (cert.Count != 0)
                {
                    X509Certificate2Collection usablecert = new X509Certificate2Collection();
                    foreach (X509Certificate2 c in cert)
                    {
                        string DN = c.SubjectName.Name;
                        bool valide = false;
                        try
                        {
                            valide = DN.Contains(emailSignataire);
                            if (!valide)
                            {
                                //Check for alternate name
                                foreach (X509Extension ext in c.Extensions)
                                {
                                    AsnEncodedData asndata = new AsnEncodedData(ext.Oid, ext.RawData);
                                    string str_asn1 = asndata.Format(true);
                                    Signature.logVerbose("Extension type: " + ext.Oid.FriendlyName);
                                    Signature.logVerbose("asn1 :" + str_asn1);

                                    // The extension's friendly name is tested for both an English
                                    // and a French fragment. The loop continues over the remaining
                                    // extensions after a match.
                                    if (ext.Oid.FriendlyName.ToLower().Contains("alterna") || ext.Oid.FriendlyName.ToLower().Contains("autre nom"))
                                        if (str_asn1.ToLower().Contains(emailSignataire.ToLower()))
                                        {
                                            valide = true;
                                            Signature.logVerbose("trouvé dans l'altname");
                                        }
                                }
                            }

                            if (valide)
                            {
                                // No key usage is checked for authentication. Every matching
                                // certificate overwrites the field, so the last match in store
                                // order is kept.
                                if (role == certRole.authentification)
                                {
                                    certificatAuthentification = c;
                                    Signature.logVerbose("Le certificat d'authentification est bien retrouvé");
                                    logCertificatAuthentification();
                                    test = true;
                                }
                                // KeyUsageHasUsage also lets pre-version-3 certificates through,
                                // since they carry no usage extension.
                                if (role == certRole.signataire && KeyUsageHasUsage(c, X509KeyUsageFlags.NonRepudiation))
                                {
                                    usablecert.Add(c);
                                    Signature.logVerbose("Le certificat signataire est bien retrouvé");
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A certificate whose extensions cannot be formatted is logged and
                            // skipped; the search goes on with the next one.
                            Signature.logError("Erreur lors du parsing des Extensions du certificat: " + DN);
                        }
                    }
                    if (usablecert.Count > 1)
                    {
                        // The handle is zero both when navigator is null and when no window is
                        // found, and then the dialog is shown without an owner.
                        IntPtr handle = navigator != null ? Signature.getWindowHandle(navigator) : IntPtr.Zero;

                        X509Certificate2Collection selectedcert = handle == IntPtr.Zero ? X509Certificate2UI.SelectFromCollection(usablecert, "Liste des certificats", "Choisissez un certificat", 
                            X509SelectionFlag.SingleSelection) : X509Certificate2UI.SelectFromCollection(usablecert, "Liste des certificats", "Choisissez un certificat", 
                            X509SelectionFlag.SingleSelection, handle);

                        // On cancel the collection is empty, so the signer stays null and the
                        // method returns false.
                        if (selectedcert.Count != 0)
                        {
                            certificatSignataire = selectedcert[0];
                            certificateToSendWithResponse = true;
                            test = true;
                        }
                    }
                    else if (usablecert.Count == 1)
                    {
                        // A single usable certificate is taken without prompting the user.
                        certificatSignataire = usablecert[0];
                        certificateToSendWithResponse = true;
                        test = true;
                    }

                }
            }
            else
                Signature.logError("L'information email du Signataire est manquante ou null, impossible de signer");
            // Runs on every path, including an empty email, because the store was opened before
            // that check.
            storeCurrentUser.Close();
            Signature.logVerbose("On quitte la fonction getUserCertificateByEmail");
            return test;
        }

        /// <summary>
        /// Looks through the signer certificate's extensions for the QC statements extension OID.
        /// It throws NullReferenceException when no signer certificate has been chosen yet.
        /// </summary>
        public static bool checkQcStatement()
        {
            X509Certificate2 cert = certificatSignataire;
            bool resultat = false;
            foreach (X509Extension ext in cert.Extensions)
            {
                if ("1.3.6.1.5.5.7.1.3" == ext.Oid.Value)
                {
                    resultat = true;
                }
            }

            if (!resultat)
            {
                qcstatementError = true;
            }
            return resultat;
        }

        /// <summary>
        /// Writes the DER bytes as a single base64 line without BEGIN/END lines. When urlEncode is
        /// true, it instead writes the raw bytes percent-encoded by HttpUtility.UrlEncode. Both
        /// forms end with the newline that AppendLine adds.
        /// </summary>
        public static string ExportToPEM(X509Certificate2 cert, bool urlEncode)
        {
            StringBuilder builder = new StringBuilder();
            if(!urlEncode)
            {
                builder.AppendLine(Convert.ToBase64String(cert.RawData, Base64FormattingOptions.None));
            }
            else
            {
                builder.AppendLine(System.Web.HttpUtility.UrlEncode(cert.RawData));
            }

            return builder.ToString();
        }

        /// <summary>
        /// FindBySubjectName matches subject names that contain nomSignataire, ignoring case. The
        /// result is then narrowed to time-valid certificates, and the first one in store order is
        /// taken without any key usage check. The signer field is cleared first, so a failed search
        /// leaves it null.
        /// </summary>
        public static bool getUserCertificateByNom(string nomSignataire, certRole role)
        {
            Signature.logVerbose("On rentre dans la fonction getUserCertificateByNom");
            bool test = false;
            storeCurrentUser.Open(OpenFlags.ReadOnly);

            if (nomSignataire != null && nomSignataire != "")
            {
                certificatSignataire = null;
                X509Certificate2Collection cert = storeCurrentUser.Certificates.Find(X509FindType.FindBySubjectName, nomSignataire, false);
                X509Certificate2Collection certTime = cert.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                Signature.logVerbose("Nombre de certificat(s) avec le nom du signataire : " + certTime.Count);

                if (certTime.Count == 0)
                {
                    Signature.logWarning("Il n'y a pas de certificat valide installé sur votre poste");
                }
                else
                {
                    if (role == certRole.authentification)
                    {
                        certificatAuthentification = certTime[0];
                        Signature.logVerbose("Le certificat d'authentification est bien retrouvé");
                        logCertificatAuthentification();
                    }

                    if (role == certRole.signataire)
                    {
                        certificatSignataire = certTime[0];
                        Signature.logVerbose("Le certificat de signature est bien retrouvé");
                        logCertificatSignataire();
                    }

                    test = true;
                }
            }
            else
            {
                Signature.logError("L'information nom du Signataire est manquante ou null, impossible de signer");
            }
            storeCurrentUser.Close();
            return test;
        }

        /// <summary>
        /// Compares the parameter with the base64 of the whole DER certificate (RawData) as an
        /// exact string, so text with line breaks never matches. The store is closed right after
        /// Find because the loop only reads the collected certificates. Unlike the other lookups,
        /// this one never clears certificatSignataire, so an earlier value survives a failed
        /// search.
        /// </summary>
        public static bool getUserCertificatByPublicKeyB64(string publicKeyB64, certRole role)
        {
            bool test = false;
            string email = null;
            if (publicKeyB64 != null && publicKeyB64 != "")
            {
                Signature.logVerbose("On entre dans la fonction getUserCertificateByPublicKeyB64 ...");
                Signature.logVerbose("Voici le paramètre en base64: " + publicKeyB64);
                storeCurrentUser.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection storecollection = storeCurrentUser.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                storeCurrentUser.Close();
                if (storecollection.Count == 0)
                {
                    Signature.logWarning("Il n'y a pas de certificat valide installé sur votre poste");
                }
                else
                {
                    foreach (X509Certificate2 cert in storecollection)
                    {
                        if (publicKeyB64 == Convert.ToBase64String(cert.RawData))
                        {
                            // Remembers the first match's email name for the signer fallback
                            // below; if the certificate has none, that fallback is skipped.
                            email = cert.GetNameInfo(X509NameType.EmailName, false);

                            if (role == certRole.authentification)
                            {
                                certificatAuthentification = cert;
                                Signature.logInfo("Le certificat d'authentification est bien retrouvé");
                                logCertificatAuthentification();
                                test = true;
                            }

                            if (role == certRole.signataire && KeyUsageHasUsage(cert, X509KeyUsageFlags.NonRepudiation))
                            {
                                certificatSignataire = cert;
                                Signature.logInfo("Le certificat de signature est bien retrouvé");
                                test = true;
                                break;
                            }
                            // Ends the loop at the first exact match whatever the role outcome, so
                            // at most one certificate is examined in detail.
                            break;
                        }
                    }

                    // A certificate that matched but lacks NonRepudiation, such as an
                    // authentication certificate, leads to an email search for another certificate
                    // of the same holder that can sign.
                    if (role == certRole.signataire && !string.IsNullOrEmpty(email) && !test)
                    {
                        Signature.logError("recherche d'un autre certificat signataire avec pour email: " + email);
                        test = getUserCertificateByEmail(email, role);
                    }
                }
            }
            else
                Signature.logError("Le paramètre clé publique est vide ou nulle ...il n'est pas possible de retrouver le certificat d'authentification de l'utilisateur");
            Signature.logVerbose("On sort de la fonction getUserCertificateByPublicKeyB64 ...");
            return test;
        }

        /// <summary>
        /// Reads certificatSignataire without a null check, so it must follow a successful signer
        /// lookup.
        /// </summary>
        public static void logCertificatSignataire()
        {
            sbuilder.Clear();
            sbuilder.AppendLine("-----Certificat du signataire------");
            sbuilder.AppendLine("Date d'expiration du certificat: " + certificatSignataire.GetExpirationDateString());
            sbuilder.AppendLine("Emetteur du certificat: " + certificatSignataire.Issuer);
            sbuilder.AppendLine("DN: " + certificatSignataire.Subject);
            Signature.logInfo(sbuilder.ToString());
        }

        /// <summary>
        /// Reads certificatAuthentification without a null check, so it must follow a successful
        /// authentication lookup.
        /// </summary>
        public static void logCertificatAuthentification()
        {
            sbuilder.Clear();
            sbuilder.AppendLine("-----Certificat d'authentification------");
            sbuilder.AppendLine("Date d'expiration du certificat: " + certificatAuthentification.GetExpirationDateString());
            sbuilder.AppendLine("Emetteur du certificat: " + certificatAuthentification.Issuer);
            sbuilder.AppendLine("DN: " + certificatAuthentification.Subject);
            Signature.logInfo(sbuilder.ToString());
        }

        /// <summary>
        /// Ecrit le document dans le fichier sur le disque. If doit contenir un chemin valide.
        /// </summary>
        /// <param name="xmlDoc">XmlDocument xmlDoc: le document à écrire dans le fichier</param>
        public static void ecrireXmlSurDisque(XmlDocument xmlDoc, string path)
        {
            // Create a StreamWriter set to UTF-8 to open the file.
            using (StreamWriter outfile = new StreamWriter(path, false, Encoding.UTF8))
            {
                // Save the message to disk.
                xmlDoc.Save(outfile);
            }
        }

        /// <summary>
        /// Writes the element alone, with no XML declaration. UTF8Encoding(false) omits the byte
        /// order mark that ecrireXmlSurDisque's Encoding.UTF8 writes.
        /// </summary>
        public static void ecrireXMLElement(XmlElement element, string path)
        {
            XmlTextWriter text = new XmlTextWriter(path, new UTF8Encoding(false));
            element.WriteTo(text);
            text.Close();
        }

        /// <summary>
        /// File.Create overwrites any existing file. The seek copies the whole stream whatever its
        /// position, so the stream must be seekable, and it is left positioned at its end.
        /// </summary>
        public static void ecrireStream(Stream st, string path)
        {
            FileStream file = File.Create(path);
            st.Seek(0, SeekOrigin.Begin);
            st.CopyTo(file);
            file.Close();
        }

        /// <summary>
        /// Version 1 and 2 certificates have no extensions and count as allowing every usage. A
        /// version 3 certificate without a KeyUsage extension returns false, and only the first
        /// such extension is tested. For example, DigitalSignature|NonRepudiation (0x80|0x40)
        /// masked with NonRepudiation (0x40) gives 0x40, which is greater than 0, so the result is
        /// true.
        /// </summary>
        public static bool KeyUsageHasUsage(X509Certificate2 cert, X509KeyUsageFlags flag)
        {
            if (cert.Version < 3)
                return true;

            var ext = cert.Extensions.OfType<X509KeyUsageExtension>().ToList();
            if (!ext.Any())
                return false;

            return (ext[0].KeyUsages & flag) > 0;
        }

        /// <summary>
        /// Tells each lookup which static field to fill: certificatAuthentification or
        /// certificatSignataire.
        /// </summary>
        public enum certRole
        {
            authentification,
            signataire
        };
    }
}
