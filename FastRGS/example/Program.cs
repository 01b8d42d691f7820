/*
 * Command-line check of a signed trust list: it loads the file with whitespace kept, asks
 * RGSVerify to accept it against the authority named by the DN, then prints each provider with its
 * elements and the authorities allowed to sign. Exit code 2 means wrong arguments, 1 a refused
 * list, 0 success.
 */
using System;
using System.Linq;
using System.Xml;

namespace FastRGS.Example
{
    /// <summary>
    /// Vérifie une liste de confiance signée avec l'autorité installée de ce DN, puis affiche
    /// ses prestataires et les autorités habilitées à la signature.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: FastRGS.Example.exe LISTE.xml \"DN de l'autorité\"");
                return 2;
            }
            XmlDocument liste = new XmlDocument { PreserveWhitespace = true };
            liste.Load(args[0]);
            RGSVerify verify = new RGSVerify();
            // The list is passed by reference and read back through getObject only after
            // acceptance.
            if (!verify.initRGS(args[1], ref liste))
            {
                Console.WriteLine("Liste refusée : autorité absente du magasin CA, signature absente ou invalide");
                return 1;
            }
            foreach (RGSACProvider provider in verify.getObject().getAllRGSACProvider())
            {
                Console.WriteLine(provider.getRGSProviderName());
                foreach (RGSACElement element in provider.getAllRGSACElements())
                    Console.WriteLine("  " + decrire(element));
            }
            Console.WriteLine("Autorités de signature :");
            // getRGSACSignElements may be null, which prints as an empty list.
            foreach (RGSACElement element in verify.getObject().getRGSACSignElements() ?? Enumerable.Empty<RGSACElement>())
                Console.WriteLine("  " + decrire(element));
            return 0;
        }

        static string decrire(RGSACElement element)
        {
            // Empty habilitation entries are left out of the comma-separated list.
            return element.getElementName() + " | " + element.getElementDn() + " | " + element.getElementNbreEtoiles() + " étoile(s) | "
                + string.Join(", ", element.getElementHabilitations().Where(role => !string.IsNullOrEmpty(role)));
        }
    }
}
