using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.Common.RequestQueue;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// This class provides API to operate on the composition instances.
    /// </summary>
    internal sealed class CompositionInstanceAccessor : ICompositionInstanceAccessor
    {
        private const string InstancePath = "Instances";
        private const string CompositeInstanceElement = "CompositeInstance";
        private const string ParametersElement = "Parameters";
        private const string ParameterElement = "Parameter";
        private const string ParameterMigrationsElement = "ParameterMigrations";
        private const string ParameterName = "Name";
        private const string ParameterType = "Type";
        private const string ParameterValue = "Value";
        private const string AlarmFlagsElement = "AlarmFlags";
        private const string FlagSizeElement = "FlagSize";
        private const string WidthAttribute = "Width";
        private const string HeightAttribute = "Height";
        /// <summary>
        /// The hash is truncated to this length because it is used as the generated genie name.
        /// </summary>
        private const int CtDrawMaxGenieNameLength = 31;
        private readonly IRequestQueue requestQueue;
        private readonly string instanceCachePath;
        private readonly Guid templateId;
        private readonly ICtLayout layout;
        /// <summary>
        /// Hash to file path. Case-insensitive, so files named "ABC.xml" and "abc.xml" count as one
        /// instance.
        /// </summary>
        private readonly Dictionary<string, string> instanceToPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parsed documents kept in memory. After a load they are not re-read from disk until Reset
        /// or ClearInstanceCache, so changes by other processes are missed until then.
        /// </summary>
        private readonly Dictionary<string, XDocument> cachedInstanceDocs = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only after a successful directory scan, so a missing folder or a failed scan is
        /// retried on the next call.
        /// </summary>
        private bool initialised;

        /// <summary>
        /// Initialises a new instance of the <see cref="CompositionInstanceAccessor"/> class.
        /// </summary>
        /// <param name="requestQueue">The request queue.</param>
        /// <param name="rootCachePath">The root directory path of the composition cache.</param>
        /// <param name="templateId">ID of the template.</param>
        /// <param name="layout"></param>
        public CompositionInstanceAccessor(IRequestQueue requestQueue, string rootCachePath, Guid templateId, ICtLayout layout)
        {
            this.requestQueue = requestQueue;
            this.instanceCachePath = Path.Combine(rootCachePath, InstancePath);
            this.templateId = templateId;
            this.layout = layout;
        }

        /// <summary>
        /// Gets the instance hash of all cached composition instances.
        /// </summary>
        /// <returns>Instance hash of all cached composition instances.</returns>
        public IEnumerable<string> GetAllInstanceHash()
        {
            return this.requestQueue.QueueRequestAndWait(() =>
            {
                // Loads lazily on first use and again after Reset.
                if (!initialised)
                {
                    LoadCache();
                }
                return instanceToPath.Keys.ToList();
            });
        }

        /// <summary>
        /// Checks if the composition instance was cached before.
        /// </summary>
        /// <param name="instanceHash">Instance hash of the composition</param>
        /// <returns>True if the instance was cached, false otherwise.</returns>
        public bool CompositionInstanceExists(string instanceHash)
        {
            return this.requestQueue.QueueRequestAndWait(() =>
            {
                if (!initialised)
                {
                    LoadCache();
                }

                return this.instanceToPath.ContainsKey(instanceHash);
            });
        }

        /// <summary>
        /// Checks if the metadata of the composition instance matches to the metadata provided.
        /// </summary>
        /// <param name="instanceHash">The instance hash of the composition.</param>
        /// <param name="metadata">The metadata to match to.</param>
        /// <returns>True if the metadata of the composition matches to provided metadata, false otherwise.</returns>
        public bool IsMetadataMatchTo(string instanceHash, IVisualTemplateMetadata metadata)
        {
            return requestQueue.QueueRequestAndWait(() =>
            {
                // Also triggers the lazy load, so the path lookup inside LoadInstanceDoc is safe.
                if (!CompositionInstanceExists(instanceHash)) { return false; }

                XDocument doc;
                // this means the cache is not in a valid state anymore, the clearing up of this invalid cache actually done in unregister composition
                try
                {
                    doc = LoadInstanceDoc(instanceHash);
                }
                catch (InvalidCacheStoreException)
                {
                    // Only this process's memory is cleared. The file stays on disk and the
                    // instance counts as missing until the next Reset.
                    this.ClearInstanceCache(instanceHash);
                    return false;
                }

                // read metadata from this cache file
                IVisualTemplateMetadata md;
                try
                {
                    md = VisualTemplateMetadata.LoadFrom(doc.Root);
                }
                catch (VisualTemplateMetadataException)
                {
                    // Metadata that cannot be read counts as a mismatch, which makes the caller
                    // regenerate the instance.
                    return false;
                }

                return md.Equals(metadata);
            });
        }

        /// <summary>
        /// Checks if all alarm flags sizes of the composition instance matches the alarm flags sizes provided.
        /// </summary>
        /// <param name="instanceHash">The instance hash of the composition.</param>
        /// <param name="alarmFlagSizes">The alarm flag sizes, note that the matching is only count the number of enum unique sizes available and <b>not the order and the count of the alarm flag items</b></param>
        /// <returns>True if all alarm flags sizes of the composition instance matches the alarm flags sizes provided, false otherwise.</returns>
        public bool IsAlarmFlagMatchTo(string instanceHash, IReadOnlyCollection<Size> alarmFlagSizes)
        {
            return requestQueue.QueueRequestAndWait(() =>
            {
                if (!CompositionInstanceExists(instanceHash)) { return false; }

                XDocument doc;
                // this means the cache is not in a valid state anymore , the clearing up of this invalid cache actually done in unregister composition
                try
                {
                    doc = LoadInstanceDoc(instanceHash);
                }
                catch (InvalidCacheStoreException)
                {
                    this.ClearInstanceCache(instanceHash);
                    return false;
                }

                // if alarm flag is missing or empty, no need to check because obviously not match
                var alarmFlagElement = doc.Root.Element(AlarmFlagsElement);
                // Missing or empty flag data counts as a match. Files written without flag data
                // are therefore never regenerated for flag reasons.
                if (alarmFlagElement == null || !alarmFlagElement.HasElements)
                {
                    // if the metadata, parameters match, we can assume that the alarm flags also match
                    // even when there is no alarm flag saved since the code is expecting no alarm flag
                    // this is important since old version of composition instance does not have the alarm flag save, it will bypass the regeneration
                    return true;
                }

                try
                {
                    // Collapsed to a set, so order and duplicates are ignored. Saved {10x10,
                    // 10x10, 20x5} equals given {20x5, 10x10}. A missing attribute reads as 0.
                    var saveAlarmItemSizes = new HashSet<Size>(alarmFlagElement.Elements(FlagSizeElement)
                                // convert the save widths/heights values to a size object
                                .Select(sizeElement => new Size(
                                    sizeElement.Attribute(WidthAttribute) == null
                                        ? 0 : double.Parse(sizeElement.Attribute(WidthAttribute).Value),
                                    sizeElement.Attribute(HeightAttribute) == null
                                        ? 0 : double.Parse(sizeElement.Attribute(HeightAttribute).Value))));

                    // check if the alarm flags sizes are the same, it does not matter on the order
                    return saveAlarmItemSizes.SetEquals(alarmFlagSizes);
                }
                // catch the parsing errors, if any, return false, and will attempt to regenerate the composite instance
                catch (FormatException)
                {
                    return false;
                }
                catch (OverflowException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Gets the dictionary of parameter names and its corresponding parameter values from the composition instance.
        /// </summary>
        /// <param name="instanceHash">The instance hash of the composition.</param>
        /// <returns>Dictionary of <paramref name="instanceHash"/> and its corresponding parameter values.</returns>
        public IReadOnlyDictionary<string, object> GetCompositionInstanceParameters(string instanceHash)
        {
            return this.requestQueue.QueueRequestAndWait(() =>
            {
                if (!CompositionInstanceExists(instanceHash))
                {
                    // An unknown hash gives an empty result and is not treated as an error.
                    return new Dictionary<string, object>();
                }

                // this means the cache is not in a valid state anymore, the clearing up of this invalid cache actually done in unregister composition
                try
                {
                    var instanceCache = this.LoadInstanceDoc(instanceHash);
                    try
                    {
                        var parametersElement = instanceCache.Root.Element(ParametersElement);
                        // Parameters are required, unlike migrations, so their absence makes the
                        // instance invalid.
                        if (parametersElement == null)
                        {
                            throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_InvalidCompositeGenieInstance, instanceHash));
                        }
                        return LoadNamedValuesFromElement(instanceHash, parametersElement);
                    }
                    catch (System.Xml.XmlException ex)
                    {
                        throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_InvalidCompositeGenieInstance, instanceHash), ex);
                    }
                }
                catch (InvalidCacheStoreException)
                {
                    // A corrupt instance is forgotten in memory and the error is still passed on
                    // to the caller.
                    this.ClearInstanceCache(instanceHash);
                    throw;
                }
            });
        }

        /// <summary>
        /// Gets all the saved parameter value migrations for the specific <paramref name="instanceHash"/>
        /// </summary>
        /// <param name="instanceHash">The specific instance hash to load the parameter value migrations</param>
        /// <returns>All the parameter value migrations</returns>
        /// <remarks>Note that this composition cache store is a shared directory, so do not trust the original value in the composite genie saved. Need to load from cache as the source of truth</remarks>
        public IReadOnlyDictionary<string, object> GetParameterValueMigrations(string instanceHash)
        {
            return this.requestQueue.QueueRequestAndWait(() =>
            {
                if (!CompositionInstanceExists(instanceHash))
                {
                    return new Dictionary<string, object>();
                }

                // this means the cache is not in a valid state anymore, the clearing up of this invalid cache actually done in unregister composition
                try
                {
                    var instanceCache = this.LoadInstanceDoc(instanceHash);
                    try
                    {
                        var parameterValueMigrationsElement = instanceCache.Root.Element(ParameterMigrationsElement);
                        if (parameterValueMigrationsElement == null)
                        {
                            // Migrations are optional, so their absence means none rather than
                            // corruption.
                            return new Dictionary<string, object>();
                        }
                        return LoadNamedValuesFromElement(instanceHash, parameterValueMigrationsElement);
                    }
                    catch (System.Xml.XmlException ex)
                    {
                        throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_InvalidCompositeGenieInstance, instanceHash), ex);
                    }
                }
                catch (InvalidCacheStoreException)
                {
                    this.ClearInstanceCache(instanceHash);
                    throw;
                }
            });
        }

        /// <summary>
        /// Adds or updates the parameter value migrations.
        /// </summary>
        /// <param name="instanceHash">The instance hash of the composition.</param>
        /// <param name="newMigrations">The dictionary of parameter names and new parameter values to add or update.</param>
        public void AddOrUpdateParameterValueMigrations(string instanceHash, IReadOnlyDictionary<string, object> newMigrations)
        {
            requestQueue.QueueRequestAndWait(() =>
            {
                // An unknown hash is silently ignored; no file is created for it.
                if (!CompositionInstanceExists(instanceHash)) { return; }

                // this means the cache is not in a valid state anymore , the clearing up of this invalid cache actually done in unregister composition
                try
                {
                    var instanceCache = this.LoadInstanceDoc(instanceHash);
                    try
                    {
                        var parameterValueMigrationsElement = instanceCache.Root.Element(ParameterMigrationsElement);
                        if (parameterValueMigrationsElement == null)
                        {
                            // no parameter value migrations found, create a new element and append it in the document (i.e. same to adding parameter value migrations for the first time)
                            parameterValueMigrationsElement = new XElement(ParameterMigrationsElement);
                            instanceCache.Root.Add(parameterValueMigrationsElement);
                        }
                        // remove before add the latest value, and this is to ensure only latest value stored 
                        parameterValueMigrationsElement.RemoveAll();

                        // add the new migrations to the element
                        foreach (string key in newMigrations.Keys)
                        {
                            var element = new XElement(ParameterElement);
                            element.Add(new XAttribute(ParameterName, key));
                            // A null value in newMigrations throws NullReferenceException here,
                            // not InvalidCacheStoreException.
                            element.Add(new XAttribute(ParameterType, TypedValueHandler.GetDisplayName(newMigrations[key].GetType())));
                            element.Add(new XAttribute(ParameterValue, TypedValueHandler.ToInvariantString(newMigrations[key])));
                            parameterValueMigrationsElement.Add(element);
                        }

                        // save the instance cache (i.e. save the file)
                        instanceCache.Save(this.instanceToPath[instanceHash]);
                    }
                    catch (System.Xml.XmlException ex)
                    {
                        throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_InvalidCompositeGenieInstance, instanceHash), ex);
                    }
                }
                catch (InvalidCacheStoreException)
                {
                    this.ClearInstanceCache(instanceHash);
                    throw;
                }
            });
        }

        /// <summary>
        /// Compiles the composition, attaches instance metadata, and adds or updates
        /// the composition instance.
        /// </summary>
        /// <param name="projectName">The name of the current project.</param>
        /// <param name="ctmLibraryPath">The path of the CTM library that the template is stored in.</param>
        /// <param name="composition">The composition to add or update.</param>
        /// <param name="templateMetadata">The metadata of the template.</param>
        /// <param name="alarmFlagSizes">List of alarm flag sizes.</param>
        /// <returns>Instance hash of the added or updated composition instance.</returns>
        public string AddOrUpdateCompositionInstance(string projectName, string ctmLibraryPath, Model.Composition composition, IVisualTemplateMetadata templateMetadata, IReadOnlyCollection<Size> alarmFlagSizes)
        {
            return requestQueue.QueueRequestAndWait(() =>
            {
                // The hash is built from the composition id and its parameters. Two compositions
                // with equal id and parameters share one file and one genie.
                var instanceHash = GenerateMd5HashFromParameterValues(composition.Id, composition.Layout.Parameters);
                if (!Directory.Exists(this.instanceCachePath))
                {
                    try
                    {
                        Directory.CreateDirectory(this.instanceCachePath);
                    }
                    catch (IOException ex)
                    {
                        throw new InvalidCacheStoreException(ex.Message, ex);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        throw new InvalidCacheStoreException(ex.Message, ex);
                    }
                }

                /* FH2 optimisation on avoiding unnecessary regeneration of the genies even though instance hash does not change during scope change
                 * use case: assuming there are T1, T2 and T3, each process (i.e. CtDraw, CtEditor) will load its top most l1 layer to the Analyser (G2Documents tree in G2Analyser), when the scope is changed, just switch the G2Documents within the LibraryService, the cachedDocuments should remain the same
                 * In the mentioned usecase, with the optimisation, the instance caches remain intact, and this is always true because when saving, the T1/T2/T3 (l1) does not change, and hence the composition itself does not need updating
                 * In summary, previously, the instance caches for l2(i.e. G0C1 in CtDraw is l2, same number linked to how l2 appears in Graphic Builder), are wiped out because the instance cache Inventory (i.e. composites.IDS*.checksum) do not have the entry, and that triggers the regeneration of the genies
                 */
                if (this.CompositionInstanceExists(instanceHash) && this.IsMetadataMatchTo(instanceHash, templateMetadata) && this.IsAlarmFlagMatchTo(instanceHash, alarmFlagSizes))
                {
                    return instanceHash;
                }

                // The genie is created before the file is saved. If the save then fails, a genie
                // exists with no cache entry, and a retry regenerates it.
                if (!layout.CreateCompositeGenie(this.templateId, projectName, ctmLibraryPath, instanceHash, composition.Layout.Items))
                {
                    throw new InvalidCacheStoreException(Resources.ErrorMessage_FailedToCreateComposite);
                }

                // populate parameter values
                var parameterElement = new XElement(ParametersElement);
                foreach (var parameter in composition.Layout.Parameters)
                {
                    var element = new XElement(
                        ParameterElement,
                        new XAttribute(ParameterName, parameter.Key),
                        new XAttribute(ParameterType, TypedValueHandler.GetDisplayName(parameter.Value.GetType())),   // note: always store the type name as invariant string (i.e. TypedValueHandler.DisplayNameType.Invariant) to be able to load cross-mode
                        new XAttribute(ParameterValue, TypedValueHandler.ToInvariantString(parameter.Value)));         // note: always store the value as invariant string to avoid culture-specific format, for example: a list might be 123;456 (English) or 123,456 (French)
                    parameterElement.Add(element);
                }

                var instanceElement = new XElement(CompositeInstanceElement);
                instanceElement.Add(parameterElement);

                // populate metadata
                var instanceMetadata = templateMetadata.ToInstanceMetadata(composition.Layout);
                VisualTemplateMetadata.SaveTo(instanceMetadata, instanceElement);

                // append the alarm flag sizes, so as to detect if they change, and force regeneration if they do change (i.e. the case of if missing alarm flag file, the genie generated with 0x0)
                if (LayoutAlarmFlagItemsIdentifier.Instance.IdentifyAlarmFlagItems(composition.Layout).Any())
                {
                    var alarmFlagSizeElement = new XElement(AlarmFlagsElement);
                    foreach (var alarmFlagSize in alarmFlagSizes)
                    {
                        var element = new XElement(FlagSizeElement);
                        element.SetAttributeValue(WidthAttribute, alarmFlagSize.Width);
                        element.SetAttributeValue(HeightAttribute, alarmFlagSize.Height);
                        alarmFlagSizeElement.Add(element);
                    }
                    instanceElement.Add(alarmFlagSizeElement);
                }

                // save instance
                var doc = new XDocument(instanceElement);
                // The file name must stay the bare hash, because LoadCache takes the file name
                // without extension as the key.
                var path = Path.Combine(this.instanceCachePath, instanceHash + ".xml");

                try
                {
                    doc.Save(path);
                }
                catch (IOException ex)
                {
                    throw new InvalidCacheStoreException(ex.Message, ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new InvalidCacheStoreException(ex.Message, ex);
                }

                // Memory is updated only after a successful save, so a failed save leaves the old
                // entry, if any, in place.
                this.instanceToPath[instanceHash] = path;
                this.cachedInstanceDocs[instanceHash] = doc;
                return instanceHash;
            });
        }

        /// <summary>
        /// Deletes the composition instances specified in the <paramref name="instanceHashes"/>
        /// </summary>
        /// <param name="projectName">The name of the current project.</param>
        /// <param name="ctmLibraryPath">The path of the CTM library that the template is stored in.</param>
        /// <param name="instanceHashes">The collection of instance hash to be deleted.</param>
        public void DeleteCompositionInstances(string projectName, string ctmLibraryPath, IReadOnlyCollection<string> instanceHashes)
        {
            requestQueue.QueueRequestAndWait(() =>
            {
                string errorMessage;
                // Genies are deleted first. If that fails, no cache file is touched and the caller
                // gets the error message.
                if (!this.layout.DeleteCompositeGenies(projectName, ctmLibraryPath, instanceHashes, out errorMessage))
                {
                    throw new InvalidCacheStoreException(errorMessage);
                }

                // individual composition cache is safe-guard by checking in advance.
                // since multiple process access this instance there is a possibility where the instance is already deleted w/o this process knowing
                foreach (string instanceHash in instanceHashes)
                {
                    if (this.CompositionInstanceExists(instanceHash))
                    {
                        try
                        {
                            string path = this.instanceToPath[instanceHash];
                            // If one delete fails, the hashes after it are not processed, and
                            // genies already deleted keep their cache files.
                            File.Delete(path);
                            this.instanceToPath.Remove(instanceHash);
                            this.cachedInstanceDocs.Remove(instanceHash);
                        }
                        catch (IOException ex)
                        {
                            throw new InvalidCacheStoreException(ex.Message, ex);
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            throw new InvalidCacheStoreException(ex.Message, ex);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Generates instance hash from a visual template and a set of parameter values.
        /// </summary>
        /// <param name="visualTemplate">The visual template from which a corresponding composition to use.</param>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The instance hash.</returns>
        public string GenerateInstanceHash(IVisualTemplate visualTemplate, IReadOnlyDictionary<string, object> parameterValues)
        {
            ThrowHelper.ThrowIfArgumentNull(visualTemplate, nameof(visualTemplate));
            ThrowHelper.ThrowIfArgumentNull(parameterValues, nameof(parameterValues));

            return this.requestQueue.QueueRequestAndWait(() =>
            {
                // The hash uses the adapted inputs rather than the raw ones, so it matches what
                // AddOrUpdateCompositionInstance computes from the layout parameters.
                var adapted = visualTemplate.Parameters.Values.AdaptParameterInputs(parameterValues);

                Guid id;
                // if the visual template has a composition id saved in the parameters then use it
                if (!visualTemplate.TryGetCompositionId(parameterValues, out id))
                {
                    // else, use the guid of the ctvt as the id
                    id = visualTemplate.Guid;
                }

                return GenerateMd5HashFromParameterValues(id, adapted);
            });
        }

        /// <summary>
        /// Resets the cache in the memory.
        /// </summary>
        public void Reset()
        {
            // Only forgets in-memory state; files stay on disk and the folder is scanned again on
            // next use.
            this.requestQueue.QueueRequestAndWait(() =>
            {
                this.instanceToPath.Clear();
                this.cachedInstanceDocs.Clear();
                this.initialised = false;
            });
        }

        /// <summary>
        /// Generates the MD5 from the composition parameter values.
        /// </summary>
        /// <param name="hashId">The unique ID of the object being hashed.</param>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The hashed value.</returns>
        private static string GenerateMd5HashFromParameterValues(Guid hashId, IReadOnlyDictionary<string, object> parameterValues)
        {
            // The input is the id followed by upper-cased name and value pairs in dictionary
            // enumeration order. Names differing only in case hash the same, but the same pairs in
            // a different order give a different hash.
            var toHash = hashId.ToString();
            toHash += string.Join(string.Empty,
                parameterValues.Select(x =>
                {
                    // name will be hashed in upper invariant
                    return x.Key.ToUpperInvariant() +
                           // always convert the value into invariant culture, to avoid cross-culture difference
                           // Note: all the way up to 8.2.4, the ToString() was used, however, this might cause difference across cultures
                           //       for example, a list of double might be represented as: 123;456 (English) or 123,456 (French)
                           TypedValueHandler.ToInvariantString(x);
                }));
            return CachedMd5HashGenerator.Instance.GenerateHash(toHash, CtDrawMaxGenieNameLength);
        }

        private static Dictionary<string, object> LoadNamedValuesFromElement(string instanceHash, XElement parentNode)
        {
            // Case-insensitive names, so two entries differing only in case throw
            // ArgumentException from Add, not InvalidCacheStoreException.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in parentNode.Elements())
            {
                var nameAttribute = element.Attribute(ParameterName);
                var typeAttribute = element.Attribute(ParameterType);
                var valueAttribute = element.Attribute(ParameterValue);

                // One bad entry invalidates the whole instance; no partial results are returned.
                if (nameAttribute == null || typeAttribute == null || valueAttribute == null)
                {
                    throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_InvalidCompositeGenieInstance, instanceHash));
                }

                var name = nameAttribute.Value;
                var type = TypedValueHandler.GetTypeFromString(typeAttribute.Value);
                var invariantValue = valueAttribute.Value; // note: value has been stored as invariant format (see: ToInvariantString)
                object value;
                if (TypedValueHandler.TryParseValue(type, invariantValue, out value))
                {
                    result.Add(name, value);
                }
                else
                {
                    throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_InvalidCompositeGenieInstance, instanceHash));
                }
            }
            return result;
        }

        private void LoadCache()
        {
            // no composition instance cached when instance path does not exist => this.instanceToPath will be left empty
            if (!Directory.Exists(this.instanceCachePath))
            {
                return;
            }

            try
            {
                var files = Directory.EnumerateFiles(this.instanceCachePath);
                foreach (var file in files)
                {
                    // Every file in the folder is registered, whatever its extension. The key is
                    // the name without extension, so "a.xml" and "a.bak" map to one key and the
                    // last one enumerated wins.
                    instanceToPath[Path.GetFileNameWithoutExtension(file)] = Path.GetFullPath(file);
                }
                this.initialised = true;
            }
            catch (IOException ex)
            {
                throw new InvalidCacheStoreException(ex.Message, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidCacheStoreException(ex.Message, ex);
            }
        }

        private XDocument LoadInstanceDoc(string instanceHash)
        {
            try
            {
                XDocument doc;
                if (!cachedInstanceDocs.TryGetValue(instanceHash, out doc))
                {
                    // A hash with no path entry throws KeyNotFoundException, which is not caught
                    // here, so callers check existence first.
                    doc = SecureXDocument.Load(this.instanceToPath[instanceHash], LoadOptions.None);
                    cachedInstanceDocs[instanceHash] = doc;
                }
                return doc;
            }
            catch (System.Xml.XmlException ex)
            {
                throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_InvalidCompositeGenieInstance, instanceHash), ex);
            }
            catch (IOException ex)
            {
                throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_InvalidCompositeGenieInstance, instanceHash), ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_InvalidCompositeGenieInstance, instanceHash), ex);
            }
        }

        private void ClearInstanceCache(string instanceHash)
        {
            // Memory only; the file is left on disk.
            this.instanceToPath.Remove(instanceHash);
            this.cachedInstanceDocs.Remove(instanceHash);
        }
    }
}
