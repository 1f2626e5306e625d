/*
 * Captures named values from one business item or sub-item container into a private dictionary and
 * writes them onto another item of either kind. Construct with a source, fill the dictionary with
 * AddKeyData or AddCustomData, read entries with GetData, then call a CopyDataTo overload to
 * assign each stored entry by name. The first value stored under a name is kept; later adds of
 * that name are ignored.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Collections.Generic;

namespace CylaLia.WebAPI.Tools
{
    public class DataCopyTools
    {
        /// <summary>
        /// Keys are stored with the exact spelling passed in, since the dictionary is created with
        /// the default comparer.
        /// </summary>
        private Dictionary<string, object> keyValuePairs;
        private BusinessItem businessItem = null;
        private SubBusinessItemContainer subBusinessItem = null;

        public DataCopyTools(BusinessItem businessItem)
        {
            keyValuePairs = new Dictionary<string, object>();
            this.businessItem = businessItem;
        }

        public DataCopyTools(SubBusinessItemContainer subbusinessItem)
        {
            keyValuePairs = new Dictionary<string, object>();
            this.subBusinessItem = subbusinessItem;
        }

        public void AddKeyData(List<string> keys)
        {

            // Each constructor sets just one source field, so only one of these two blocks runs;
            // names not found in Header by EqualsICIC are skipped.
            if (businessItem != null)
            {
                keys.ForEach(keyName => { 

                if (businessItem.Header.Exists(it => it.Name.EqualsICIC(keyName)) == true)
                {
                    if (!keyValuePairs.ContainsKey(keyName))
                    {
                        dynamic key = keyName;
                        keyValuePairs.Add(key, businessItem[keyName]);
                    }
                }
            });
            }

            if (subBusinessItem != null)
            {
                keys.ForEach(keyName => {
                    // Same as the block above, but names are checked against the container's
                    // Properties.
                    if (subBusinessItem.Properties.Exists(it => it.Name.EqualsICIC(keyName)) == true)
                    {
                        if (!keyValuePairs.ContainsKey(keyName))
                        {
                            dynamic key = keyName;
                            keyValuePairs.Add(key, subBusinessItem[keyName]);

                        }
                    }
                });
            }

        }


        /// <summary>
        /// An existing key is left as it is, so this cannot overwrite a value captured earlier.
        /// </summary>
        public void AddCustomData(string key, dynamic data)
        {
            if (!keyValuePairs.ContainsKey(key))
            {
                keyValuePairs.Add(key, data);
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value.
        /// </summary>
        public dynamic GetData(string key)
        {
            if (keyValuePairs.ContainsKey(key))
            {
                object retVal;
                keyValuePairs.TryGetValue(key, out retVal);
                return retVal;

            }

            return null;
        }

        /// <summary>
        /// Writes each stored entry through the target's name indexer; an empty dictionary leaves
        /// the target unchanged.
        /// </summary>
        public void CopyDataTo(BusinessItem businessItem)
        {
            foreach (var item in keyValuePairs)
            {
                businessItem[item.Key] = item.Value;
            }
        }

        public void CopyDataTo(SubBusinessItemContainer businessItem)
        {
            foreach (var item in keyValuePairs)
            {
                businessItem[item.Key] = item.Value;
            }
        }
    }
}
