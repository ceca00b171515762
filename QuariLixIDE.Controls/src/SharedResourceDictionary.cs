/*
 * Resource dictionary that loads each source URI once per process; later instances with the same
 * URI merge the already loaded dictionary instead of parsing it again.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace JaldeMex.ValraRio.Controls
{
    public class SharedResourceDictionary : ResourceDictionary
    {
        /// <summary>
        /// Static, so the cache is shared by all instances, and this class never removes entries.
        /// </summary>
        private static readonly Dictionary<Uri, ResourceDictionary> sharedDictionaries = new Dictionary<Uri, ResourceDictionary>();

        private System.Uri sourceUri;

        public new System.Uri Source
        {
            get
            {
                return this.sourceUri;
            }
            set
            {
                this.sourceUri = value;
                // The lock covers both the check and the add, so two instances setting the same
                // URI at once cannot both load it.
                lock (((System.Collections.ICollection)sharedDictionaries).SyncRoot)
                {
                    if (!sharedDictionaries.ContainsKey(value))
                    {
                        // The dictionary is not yet loaded, load it
                        //
                        base.Source = value;
                        // The first instance for a URI becomes the cached copy that later
                        // instances merge.
                        sharedDictionaries.Add(value, this);
                    }
                    else
                    {
                        // The dictionary is already loaded, get it from the cache
                        //
                        lock (((System.Collections.ICollection)MergedDictionaries).SyncRoot)
                        {
                            MergedDictionaries.Add(sharedDictionaries[value]);
                        }
                    }
                }
            }
        }
    }
}
