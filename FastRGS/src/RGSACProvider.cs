/*
 * Groups the service elements of one trust service provider under the provider's name, kept in the
 * order they were added. It answers lookups by element name and by the Signature role. Lookups run
 * over the live list, so elements added later show up in them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FastRGS
{
    public class RGSACProvider
    {
        private List<RGSACElement> listElement = null;
        private string name = "";

        public RGSACProvider(string nomProvider)
        {
            this.name = nomProvider;
            this.listElement = new List<RGSACElement>();
        }

        public void addRGSElement(RGSACElement elem)
        {
            listElement.Add(elem);
        }

        /// <summary>
        /// Returns null both when no element has the name and when several do. The query runs once
        /// to count and again to take the element.
        /// </summary>
        public RGSACElement getRGSACElement(string name)
        {
            var query = from element in listElement
                        where element.getElementName() == name
                        select element;
            int count = query.Count();
            if (count == 1)
            {
                return query.ElementAt(0);
            }
            else
                return null;
        }

        /// <summary>
        /// The result is a deferred query over the live list and is re-evaluated each time it is
        /// enumerated. Null replaces an empty result, so callers test for null rather than for
        /// emptiness. Contains compares role strings against the Signature role's ToString text.
        /// </summary>
        public  IEnumerable<RGSACElement> getRGSACSignElements()
        {
            var queryelement = from element in listElement
                               where element.getElementHabilitations().Contains(RGSACElement.Role.Signature.ToString())
                               select element;

            int count = queryelement.Count();
            if (count == 0)  // element pas présent
                return null;
            return queryelement;
        }

        /// <summary>
        /// Returns the provider's own list, not a copy.
        /// </summary>
        public List<RGSACElement> getAllRGSACElements()
        {
            return listElement;
        }

        public string getRGSProviderName()
        {
            return name;
        }

        public void Dispose()
        {

        }
    }
}
