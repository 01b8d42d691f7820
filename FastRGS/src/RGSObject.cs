/*
 * Holds every trust service provider read from a list and flattens their elements on demand. Both
 * flattening methods rebuild the same shared field, so each call replaces the list produced by the
 * previous call on this object.
 */
using System.Collections.Generic;

namespace FastRGS
{
    public class RGSObject
    {
        private List<RGSACProvider> rgsListProvider = null;
        private List<RGSACElement> rgsListElement = null;
        public RGSObject()
        {
            this.rgsListProvider = new List<RGSACProvider>();
            this.rgsListElement = new List<RGSACElement>();
        }

        public void addRGSACProvider(RGSACProvider provider)
        {
            this.rgsListProvider.Add(provider);
        }

        public List<RGSACProvider> getAllRGSACProvider()
        {
            return rgsListProvider;
        }

        public List<RGSACElement> getAllACRGSElements()
        {
            // A new list is created on each call. A list returned earlier keeps its contents, but
            // the field now refers to the new one.
            this.rgsListElement = new List<RGSACElement>();
            foreach(RGSACProvider provider in this.rgsListProvider)
            {
                this.rgsListElement.AddRange(provider.getAllRGSACElements());
            }
            // Null, not an empty list, stands for no providers or for providers without elements.
            if (this.rgsListElement.Count == 0)
            {
                return null;
            }
            else
            {
                return this.rgsListElement;
            }
        }

        public List<RGSACElement> getRGSACSignElements()
        {
            this.rgsListElement = new List<RGSACElement>();
            foreach (RGSACProvider provider in this.rgsListProvider)
            {
                // Providers with no signature element return null and are skipped. For the rest,
                // the query is evaluated and its elements are copied in provider order.
                if (provider.getRGSACSignElements() != null)
                            this.rgsListElement.AddRange(provider.getRGSACSignElements());
            }
            if (this.rgsListElement.Count == 0)
            {
                return null;
            }
            else
            {
                return this.rgsListElement;
            }
        }

        public void Dispose()
        {
        }

    }
}
