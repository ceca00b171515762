/*
 * Tests the composition template parser, the cache lock and the cache store against an in-process
 * editor that serves library items. The parser test shows that parsing stops at the first library
 * reference the editor cannot resolve and reports it with its source line. The lock test covers
 * the lock file's lifetime and the IO status returned when the target is not a folder. The store
 * test puts an orphan cache folder on disk, then reads and deletes its instance through the cache
 * and the editor. Each test works in its own temp folder and deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using JaldeMex.CtDraw.Composition;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.VisualTemplate;
using Xunit;

namespace Composition.Tests
{
    /// <summary>The template parser and the on-disk cache, with the editor stand-in as the library.</summary>
    public class CacheJobsTests
    {
        [Fact]
        public void ParseTemplate_PassesTheSchema_AndAsksTheEditorForItsItems()
        {
            using (var test = new TestProjects())
            {
                // Without the valve symbol in the editor's library, parsing stops at the content items, after
                // the schema, parameter and condition checks; with it, parsing goes on to the (WPF) layout.
                var editor = new CtDrawHost.CtDrawEditor();
                // A fresh editor with only the pump is used here, not test.Editor, which holds
                // both items, so the valve reference is the one left unresolved.
                editor.SaveLibraryItem("Shared", "pumps", "pump", new System.Windows.Size(40, 30), "Tag");
                // SetLineInfo keeps line positions on the elements, which is what lets the
                // exception carry a line number.
                var document = XDocument.Load(test.AddTemplate("Main", "Pump.xml"), LoadOptions.SetLineInfo | LoadOptions.SetBaseUri);

                var error = Assert.Throws<VisualTemplateException>(() => TemplateParser.Parse(document, editor));

                Assert.Equal(VisualTemplateErrorType.InvalidLibraryItem, error.ErrorType);
                Assert.Contains("Shared.valves.valve", error.Message);
                Assert.DoesNotContain("Shared.pumps.pump", error.Message);
                Assert.Equal(10, error.LineNumber);
            }
        }

        [Fact]
        public void CacheLock_HoldsItsLockFileUntilDisposed_AndReportsWhyItCannotLock()
        {
            // Exclusion between sessions rests on Windows file share modes, which Mono does not enforce.
            string folder = Path.Combine(Path.GetTempPath(), "cachelock-" + Guid.NewGuid().ToString("N"));
            // The folder is never created in this test, yet later steps write into it and delete
            // it, so taking the lock must create it.
            string lockFile = Path.Combine(folder, "_000.cache.lock");
            try
            {
                using (CacheLock.AcquireLock(folder, CacheLockMode.Write))
                {
                    Assert.True(File.Exists(lockFile));
                }

                // Disposing the lock removes its lock file.
                Assert.False(File.Exists(lockFile));

                // A plain file sits where a folder is expected, so taking a read lock there fails
                // with the IO status.
                string notAFolder = Path.Combine(folder, "store");
                File.WriteAllText(notAFolder, string.Empty);
                var error = Assert.Throws<CacheLockException>(() => CacheLock.AcquireLock(notAFolder, CacheLockMode.Read));
                Assert.Equal(CacheLockErrorStatus.IO, error.Status);
            }
            finally
            {
                // A recursive delete removes the lock folder together with the plain file.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CacheStore_LoadsAnUnreadableCacheAsInvalid_AndPacksItsOrphanInstanceThroughTheEditor()
        {
            using (var test = new TestProjects())
            {
                var templateId = Guid.NewGuid();
                // Cache layout is _CompositionCaches/{template id in braces}/Instances/<hash>.xml;
                // no template copy sits beside it, and the cache loads as invalid.
                string instances = Directory.CreateDirectory(Path.Combine(test.ProjectPath("Main"), "_CompositionCaches", templateId.ToString("B"), "Instances")).FullName;
                string instanceFile = Path.Combine(instances, "A1B2C3.xml");
                // Parameters are declared as String, Int and Bool, and they are read back as
                // string, int and bool.
                new XDocument(new XElement("CompositeInstance", new XElement("Parameters",
                    Parameter("Equipment", "String", "PUMP7"), Parameter("Size", "Int", "2"), Parameter("ShowValve", "Bool", "True")))).Save(instanceFile);

                var store = CompositionCacheStore.CreateOrGetInstance(test.ProjectPath("Main"), "Main", test.Editor, test.Editor);
                var cache = Assert.Single(store.GetAllCaches());
                Assert.False(cache.IsValid);
                Assert.Equal(templateId, cache.Id);
                Assert.Equal(new[] { "A1B2C3" }, cache.InstanceAccessor.GetAllInstanceHash());
                var values = cache.InstanceAccessor.GetCompositionInstanceParameters("A1B2C3");
                // The keys are asked for in other letter cases ("EQUIPMENT", "showvalve"), so the
                // lookup ignores case.
                Assert.Equal(new object[] { "PUMP7", 2, true }, new[] { values["EQUIPMENT"], values["Size"], values["showvalve"] });

                // The genie is created in the editor's library first, so the delete has an entry
                // there to remove as well as the file.
                test.Editor.CreateCompositeGenie(templateId, "Main", cache.CachedCtmLibraryReference, "A1B2C3", new IItem[0]);
                cache.InstanceAccessor.DeleteCompositionInstances("Main", cache.CachedCtmLibraryReference, new[] { "A1B2C3" });

                Assert.False(File.Exists(instanceFile));
                Assert.Empty(cache.InstanceAccessor.GetAllInstanceHash());
                Assert.False(test.Editor.CtmLibraries["Main"].ContainsKey(cache.CachedCtmLibraryReference));
                // Repeating the delete once the instance is gone throws
                // InvalidCacheStoreException.
                Assert.Throws<InvalidCacheStoreException>(() => cache.InstanceAccessor.DeleteCompositionInstances("Main", cache.CachedCtmLibraryReference, new[] { "A1B2C3" }));
            }
        }

        private static XElement Parameter(string name, string type, string value) =>
            new XElement("Parameter", new XAttribute("Name", name), new XAttribute("Type", type), new XAttribute("Value", value));
    }
}
