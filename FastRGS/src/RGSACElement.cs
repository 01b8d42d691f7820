/*
 * Represents one trust service read from a list. It decodes a base64 DER certificate, keeps the
 * certificate's subject DN and the service name, and maps the service's scheme definition URI to a
 * star level and up to three role names. The URI is compared against seven fixed scheme rule URIs.
 * That comparison in the constructor is the only place the level and roles are set, and afterwards
 * the object is read through getters. Roles are stored as the Role enum's ToString text, so other
 * code searches for them with that same text.
 */
using System;
using System.Security.Cryptography.X509Certificates;
namespace FastRGS
{
    public class RGSACElement
    {
        /// <summary>
        /// Role values are used only through ToString, so renaming a member changes both the
        /// strings stored in habilitations and the strings that signature lookups search for.
        /// </summary>
        public enum Role
        {
            Authentification,
            Signature,
            Horodatage,
            HorodatageServeur
        }

        #region Variable_de_Classe
        /// <summary>
        /// Stays 0 when the URI matches none of the known schemes. That is also the value given to
        /// the server stamp scheme, so 0 alone does not tell those two cases apart.
        /// </summary>
        private int nbreEtoiles; // nbre d'étoiles
        private X509Certificate2 certificat=null;

        private readonly string sign3 = "http://uri.etsi.org/TrstSvc/eSigDir-1999-93-EC-TrustedList/schemerules/FR/Signature-3-Stars";
        private readonly string sign2 = "http://uri.etsi.org/TrstSvc/eSigDir-1999-93-EC-TrustedList/schemerules/FR/Signature-2-Stars";
        private readonly string auth3 = "http://uri.etsi.org/TrstSvc/eSigDir-1999-93-EC-TrustedList/schemerules/FR/Authentication-3-Stars";
        private readonly string authsign2 = "http://uri.etsi.org/TrstSvc/eSigDir-1999-93-EC-TrustedList/schemerules/FR/Authentication-Signature-2-Stars";
        private readonly string authsign1 = "http://uri.etsi.org/TrstSvc/eSigDir-1999-93-EC-TrustedList/schemerules/FR/Authentication-Signature-1-Star";
        private readonly string hserver1 = "http://uri.etsi.org/TrstSvc/eSigDir-1999-93-EC-TrustedList/schemerules/FR/Server-Stamp-1-Star";
        private readonly string horodatage = "http://uri.etsi.org/TrstSvc/eSigDir-1999-93-EC-TrustedList/schemerules/FR/Time-Stamping";
        private string name = "";
        private string dn = "";
        /// <summary>
        /// Slots fill from index 0. Unused slots become empty strings when a URI matches and stay
        /// null when none does.
        /// </summary>
        private string[] habilitations = new string[3]; //Auth - Sign - horodatage
        #endregion

        public RGSACElement(String nomProvElement, String url, String x509b64)
        {
            this.name = nomProvElement;
            // Convert.FromBase64String throws FormatException on text that is not base64, and the
            // certificate constructor throws CryptographicException on bytes that are not a
            // certificate. Neither is caught here.
            this.certificat = new X509Certificate2(Convert.FromBase64String(x509b64)); // Mono refuse Import sur un X509Certificate2 existant
            this.dn = this.certificat.Subject;

            // Each check is an ordinal, case-sensitive comparison against the whole URI, so a
            // trailing space or a change of case matches nothing. The seven URIs are distinct, so
            // at most one block runs.
            if (url.Equals(this.sign3))
            {
                this.nbreEtoiles = 3;
                this.habilitations[0] = RGSACElement.Role.Signature.ToString();
                this.habilitations[1] = "";
                this.habilitations[2] = "";
            }

            if (url.Equals(this.sign2))
            {
                this.nbreEtoiles = 2;
                this.habilitations[0] = RGSACElement.Role.Signature.ToString();
                this.habilitations[1] = "";
                this.habilitations[2] = "";
            }

            if (url.Equals(this.auth3))
            {
                this.nbreEtoiles = 3;
                this.habilitations[0] = RGSACElement.Role.Authentification.ToString();
                this.habilitations[1] = "";
                this.habilitations[2] = "";
            }


            // Example: the Authentication-Signature-2-Stars URI gives 2 stars and habilitations
            // {"Authentification", "Signature", ""}, so getNbreHabilitations returns 2.
            if (url.Equals(this.authsign2))
            {
                this.nbreEtoiles = 2;
                this.habilitations[0] = RGSACElement.Role.Authentification.ToString();
                this.habilitations[1] = RGSACElement.Role.Signature.ToString();
                this.habilitations[2] = "";
            }



            if (url.Equals(this.authsign1))
            {
                this.nbreEtoiles = 1;
                this.habilitations[0] = RGSACElement.Role.Authentification.ToString();
                this.habilitations[1] = RGSACElement.Role.Signature.ToString();
                this.habilitations[2] = "";
            }


            if (url.Equals(this.hserver1))
            {
                this.nbreEtoiles = 0;
                this.habilitations[0] = RGSACElement.Role.HorodatageServeur.ToString();
                this.habilitations[1] = "";
                this.habilitations[2] = "";
            }


            if (url.Equals(this.horodatage))
            {
                this.nbreEtoiles = 1;
                this.habilitations[0] = RGSACElement.Role.Horodatage.ToString();
                this.habilitations[1] = "";
                this.habilitations[2] = "";
            }



        }

        public  String getElementName()
        {
            return this.name;
        }

        public String getElementDn()
        {
            return this.dn;
        }


        public int getElementNbreEtoiles()
        {
            return this.nbreEtoiles;
        }

        #region GetterSetter

        /// <summary>
        /// Returns the array itself, so a caller that changes it alters this element's roles.
        /// </summary>
        public string[] getElementHabilitations()
        {
            return this.habilitations;
        }

        public int getNbreHabilitations()
        {
            // Null and empty slots are both skipped, so an element built from an unknown URI
            // returns 0.
            return Array.FindAll(this.habilitations, habilitation => !string.IsNullOrEmpty(habilitation)).Length;
        }

        public X509Certificate2 getElementCertificate()
        {
            return this.certificat;
        }

        #endregion


        public void Dispose()
        {

        }
    }
}
