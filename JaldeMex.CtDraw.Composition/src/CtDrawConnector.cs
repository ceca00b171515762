/*
 * Connects calls from the drawing host to the composite genie cache. InitializeCacheStores runs on
 * the caller's thread: it builds the SCADA system and the composition cache and stores the system
 * in ScadaSystem, which every later project and template lookup here reads, so it has to run
 * first. Every other public entry point except TryGetIncludeProjects wraps its work in a lambda
 * and queues it on one shared background request queue, and reports the outcome through a callback
 * or through message boxes shown against the owner window. The instantiate and modify paths
 * resolve a composition cache, collect parameter values in a modal dialog, store the resulting
 * composition instance by hash and then place or replace the genie in the layout. The update and
 * pack paths walk a project or its include tree under a progress window, and they turn a user's
 * No, Cancel or interrupt into an OperationCanceledException that ends in a Cancel response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using Torleren.Platform.Logging;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.Model.CtLibraryInfoRequests;
using JaldeMex.CtDraw.Composition.VisualTemplate;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Common.Language;
using JaldeMex.Common.RequestQueue;
using JaldeMex.FrmModel.Reader;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.SCADASystem;
using JaldeMex.Graphics.Model;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Provides the entry points called by the proxy classes.
    /// The operations are queued on a background request queue.
    /// </summary>
    public class CtDrawConnector
    {
        /// <summary>
        /// The picker is created on the first read of Value, not when the class loads, so
        /// CompositionCacheSystem.Instance is read at that moment. The interactive InstantiateGenie
        /// reads Value only after its template location check has passed.
        /// </summary>
        public static readonly Lazy<TemplatePicker> TemplatePickerLazy = new Lazy<TemplatePicker>(() => new TemplatePicker(CompositionCacheSystem.Instance));
        /// <summary>
        /// RegisterWindowMessage returns the same message number for the same string across the
        /// session, so the owner window can match it. The interactive entry points send it with
        /// lParam zero when their queued work starts and with lParam one in their finally block.
        /// </summary>
        public static readonly uint MessageEnableFrameAndTools = NativeMethods.RegisterWindowMessage("WM_ENABLEFRAMEANDTOOLS");

        /// <summary>
        /// One queue is shared by every queued entry point in this class. This class only hands
        /// commands to it; the thread and order in which they run are decided by the queue that
        /// RequestQueueManager returns for this name.
        /// </summary>
        private static readonly IRequestQueue ctDrawConnectorRequestQueue = RequestQueueManager.Instance.GetBackgroundRequestQueue("CtDrawConnector");

        /// <summary>
        /// Holds the title and message for a dialog the caller may show. Both strings stay null
        /// unless a failure path sets them, except in DiagnoseBrokenTemplate, which presets them.
        /// </summary>
        public struct ErrorDialog
        {
            public string Title;
            public string Message;
        }

        /// <summary>
        /// Passed to callbacks by value. The queued lambdas keep it in a local variable and assign
        /// response.Dialog.Title and Message directly, which is allowed because they change a field
        /// of a variable, not of a copy returned by a property.
        /// </summary>
        public struct TaskResponse
        {
            /// <summary>
            /// True means the requested operation completed. Each entry point sets its own starting
            /// value, so the meaning of an untouched response differs between methods.
            /// </summary>
            public bool Result;
            public ErrorDialog Dialog;
        }

        /// <summary>
        /// Creates the SCADA system and initializes the composition cache stores.
        /// </summary>
        public static void InitializeCacheStores(
            string systemPath,
            string binPath,
            string configPath,
            string logPath,
            ICtLibraryInfo ctLibraryInfo,
            ICtLayout ctLayout,
            Action onComplete)
        {
            // The log path is stored under the "TorlerenLog" key of the current AppDomain before
            // Logger.Start runs, so the key already holds the path when logging starts.
            AppDomain.CurrentDomain.SetData("TorlerenLog", logPath);
            Logger.Start();

            // Encoding.Default is kept when the ANSI code page of the UI culture cannot become an
            // encoding. Encoding.GetEncoding throws ArgumentException for an invalid code page
            // number and NotSupportedException when the platform lacks that page, and both are
            // swallowed below.
            var encoding = Encoding.Default;
            try
            {
                encoding = Encoding.GetEncoding(System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.ANSICodePage);
            }
            catch (ArgumentException)
            {
                // Keep the default encoding if the code page is not supported
            }
            catch (NotSupportedException)
            {
                // Keep the default encoding if the code page is not supported
            }

            // The frm reader is disposed when this block ends. Everything that needs its content,
            // the entity definitions above all, must therefore be produced inside the block.
            using (var frmReader = new FrmReader(Path.Combine(binPath, "torleren.frm"), encoding))
            {
                // The extensions XML and the schema next to it are both taken from binPath. The
                // schema is passed on as a path only and is not loaded here.
                var extensionsDocument = SecureXDocument.Load(Path.Combine(binPath, "TorlerenFrmExtensions.xml"));
                var factory = new TorlerenRepositoryDefinitionFactory(
                    frmReader,
                    extensionsDocument,
                    Path.Combine(binPath, "TorlerenFrmExtensions.xsd"));

                // ToList forces all entity definitions to be created while frmReader is still
                // open. A lazy sequence would be enumerated later by SystemFactory, after the
                // using block had disposed the reader.
                var entityDefinitions = factory.CreateEntityDefinitions().ToList();
                // Use real cicode file watcher in production to monitor changed files.
                var fileWatcherStore = new FolderWatcherStore();
                // One factory instance is shared by the SCADA system and by the template
                // repository added below, so both watch files through the same FolderWatcherStore.
                var fileWatcherFactory = new FileWatcherFactory(fileWatcherStore);
                var encodingHelper = new EncodingHelper();
                // The system gets an encoding chosen from the system locale. This is separate from
                // the UI-culture encoding that was used only to read the frm file.
                var scadaSystem = SystemFactory.CreateSystem(
                    systemPath,
                    entityDefinitions,
                    binPath,
                    configPath,
                    encodingHelper.GetEncodingForSystemLocale(JaldeMex.Common.Language.CodePageType.None),
                    fileWatcherFactory);

                // Configure and add templates RequestQueue for use with TemplateRepository
                var templateQueryable = RequestQueueManager.Instance.GetBackgroundRequestQueue("TemplateQueryable");
                // The ProjectRepository is taken from the system just built and handed to the new
                // TemplateRepository. The TemplateRepository is then registered on that same
                // system, which is how the later CreateQuery("TemplateRepository") calls in this
                // class find it.
                scadaSystem.GetRepository("ProjectRepository", out var projectRepository);
                scadaSystem.AddRepository(new TemplateRepository(templateQueryable, projectRepository, fileWatcherFactory, ctLibraryInfo));

                // The cache system is created with the same library info and layout that later
                // drive template picking and placement.
                var cacheSystem = CompositionCacheSystem.Create(scadaSystem, ctLibraryInfo, ctLayout);

                // ScadaSystem is set before cacheSystem.Initialize runs, so onComplete and
                // anything else started during initialization can already use the project lookups
                // that read it.
                ScadaSystem = scadaSystem;

                // onComplete is handed to the cache system unchanged. When it is invoked is
                // decided by Initialize, not by this method returning.
                cacheSystem.Initialize(onComplete);
            }
        }

        /// <summary>
        /// Stays null until InitializeCacheStores has run. Every lookup in this class that uses it
        /// dereferences it without a null check.
        /// </summary>
        public static ISystem ScadaSystem { get; private set;}

        #region Genie Compositions

        /// <summary>
        /// Instantiates a new 'Composite' genie template.
        /// </summary>
        public static void InstantiateGenie(ICtLibraryInfo info, ICtLayout layout, IntPtr owner, string projectName,
            string projectFolder)
        {
            // Everything below runs later on the queue thread. The message boxes and the
            // parameters dialog are shown from there against the owner window.
            Action command = () =>
            {
                try
                {
                    // Sent with lParam zero before any other work. The finally block sends lParam
                    // one, so the two sends bracket the whole flow, including early returns and
                    // handled exceptions.
                    NativeMethods.SendMessage(owner, MessageEnableFrameAndTools, IntPtr.Zero, IntPtr.Zero);

                    // This check fails when the project is unknown, or when neither the project
                    // nor any project it includes holds a template in the TemplateRepository. The
                    // user is warned and the command ends.
                    if (!TryGetTemplateLocation(projectName, out var templateLocation))
                    {
                        UIRequestHelper.ShowMessageBox(
                            Win32WindowHandler.ToWin32Window(owner),
                            string.Format(
                                "{0}\n\n{1}\n\n{2}",
                                Resources.ErrorMessage_NoGenieCompositeTemplates,
                                Resources.InstructionMessage_IncludeProjectWithTemplates,
                                Resources.InstructionMessage_PressOkToAbort),
                            Resources.ErrorTitle_NoGenieCompositeTemplates,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // Pick an available template from the file system and create a new composition cache from it.
                    var provider = TemplatePickerLazy.Value;

                    // PickTemplate yields the composition cache for the template the user chooses.
                    // An OperationCanceledException thrown from here on lands in the first catch,
                    // which does nothing, so a cancel ends the command without a message.
                    var cache = provider.PickTemplate(
                        owner,
                        projectName,
                        templateLocation,
                        info,
                        ScadaSystem);

                    var visualTemplate = cache.VisualTemplate;
                    // Stops here when the template's content items come from projects outside the
                    // include tree of projectName. The helper has already shown the reason to the
                    // user.
                    if (!CheckVisualTemplateProjectsAreIncluded(
                        Win32WindowHandler.ToWin32Window(owner), 
                        visualTemplate, 
                        projectName))
                    {
                        return;
                    }

                    // The dialog starts from the template's parameter definitions alone, because a
                    // new instance has no stored values yet.
                    var viewModel = new ModifyParametersViewModel(
                        visualTemplate.Guid,
                        visualTemplate.Name,
                        new ParametersViewModel(visualTemplate.Parameters.Values, false));

                    // Called each time the user presses OK in the parameters dialog. It returns
                    // false when the values yield no composition; the dialog helper then shows a
                    // layout-missing error and reopens. A failed placement instead throws
                    // CompositionException, which leaves the dialog loop and is reported by the
                    // catch below.
                    Func<IReadOnlyDictionary<string, object>, bool> appendCommitCompositionToCache = parameterValues =>
                    {
                        // The alarm flag sizes are read again on every attempt, so a retry after
                        // the dialog reopens uses the sizes the library reports at that moment.
                        var alarmFlagSizes = GetAlarmFlagSizes(info);
                        if (visualTemplate.TryGetComposition(parameterValues, out var compositionInstance))
                        {
                            // The hash that is returned identifies the stored instance and is the
                            // key the layout uses to place the genie.
                            var genieHash = cache.InstanceAccessor.AddOrUpdateCompositionInstance(
                                projectName,
                                cache.CachedCtmLibraryReference,
                                compositionInstance,
                                cache.Metadata,
                                alarmFlagSizes);

                            if (!layout.PlaceCompositeGenie(cache.CachedCtmLibraryReference, genieHash))
                            {
                                throw new CompositionException(Resources.ErrorMessage_FailedToPlaceComposite);
                            }

                            return true;
                        }

                        return false;
                    };

                    // The boolean result is not needed here. True means the genie has already been
                    // placed, and a cancel or a missing commit needs no further action.
                    EditCompositeGenieInstanceWithParametersDialog(owner, viewModel, appendCommitCompositionToCache);
                }
                catch (OperationCanceledException)
                {
                    // Noop
                }
                catch (VisualTemplateException vtException)
                {
                    // The resource format gets the message, the line and the column, and '\n' is
                    // passed as a fourth argument for the line breaks inside the format.
                    var msg = string.Format(
                        Resources.ErrorFormat_MessageAndLineInfo,
                        vtException.Message,
                        vtException.LineNumber,
                        vtException.LinePosition,
                        '\n');

                    UIRequestHelper.ShowMessageBox(Win32WindowHandler.ToWin32Window(owner), msg,
                        Resources.ErrorTitle_InvalidTemplate, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (XmlException xmlException)
                {
                    // XML that cannot be parsed is reported as an invalid template with the
                    // parser's own message, without the line info a VisualTemplateException
                    // carries.
                    UIRequestHelper.ShowMessageBox(
                        Win32WindowHandler.ToWin32Window(owner),
                        string.Format("{0}\n\n{1}", xmlException.Message, Resources.InstructionMessage_PressOkToAbort),
                        Resources.ErrorTitle_InvalidTemplate,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                catch (InvalidCacheStoreException ex)
                {
                    // A cache store failure aborts the instantiation; the store's message is shown
                    // together with the abort hint.
                    UIRequestHelper.ShowMessageBox(
                        Win32WindowHandler.ToWin32Window(owner),
                        string.Format("{0}\n\n{1}", ex.Message, Resources.InstructionMessage_PressOkToAbort),
                        Resources.ErrorTitle_UnableToInstantiate,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                catch (CompositionException cex)
                {
                    UIRequestHelper.ShowMessageBox(
                        Win32WindowHandler.ToWin32Window(owner),
                        string.Format("{0}\n\n{1}", cex.Message, Resources.InstructionMessage_PressOkToAbort),
                        Resources.ErrorTitle_UnableToInstantiate,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                catch (CacheLockException cacheLockException)
                {
                    // Lock contention gets a different hint from the other errors: retry later
                    // instead of press OK to abort.
                    UIRequestHelper.ShowMessageBox(
                        Win32WindowHandler.ToWin32Window(owner),
                        string.Format(
                            "{0}\n\n{1}\n\n{2}",
                            cacheLockException.Message,
                            Resources.ErrorMessage_CacheLockOccupied,
                            Resources.InstructionMessage_RetryOperationLater),
                        Resources.ErrorTitle_UnableToInstantiate,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns and the handled
                    // exceptions above.
                    NativeMethods.SendMessage(owner, MessageEnableFrameAndTools, IntPtr.Zero, new IntPtr(1));
                }
            };

            // The method only queues the command and returns before any of it runs. The caller
            // sees the outcome only through the owner window.
            ctDrawConnectorRequestQueue.QueueRequest(command);
        }

        /// <summary>
        /// Instantiates a new <see cref="JaldeMex.CtDraw.Composition.Model.Composition"/> instance and adds it to cache.
        /// </summary>
        public static void CreateCompositeInstanceInProject(
            Action<TaskResponse> callBack,
            ICtLibraryInfo info,
            ICtLayout layout,
            string projectName,
            Guid templateId,
            string genieHash)
        {
            // Queued and run later. The response is handed to callBack from the finally block at
            // the end.
            Action command = () =>
            {
                // Starts as success, so the early return for an instance that already exists still
                // reports true when the finally block invokes the callback.
                var response = new TaskResponse
                {
                    Result = true
                };

                try
                {
                    // The out variable cache stays in scope after this if statement. A missing or
                    // invalid cache is dealt with further down, after the parameter values are
                    // found.
                    if (CompositionCacheSystem.Instance.TryGetCacheFromProject(projectName, templateId, out var cache))
                    {
                        // An instance already stored under this hash needs nothing more, so the
                        // method returns before it looks up any values.
                        if (cache.InstanceAccessor.CompositionInstanceExists(genieHash))
                        {
                            // No change since the composition already exists.
                            return;
                        }
                    }

                    // This call passes no projectName argument, unlike the one in
                    // ModifyGenieCompositeInstance. Without stored values for the hash no
                    // composition can be built, so the request fails with the missing-instance
                    // message.
                    if (!CompositionCacheSystem.Instance.TryGetCacheInstanceParameters(
                        templateId,
                        genieHash,
                        out var parameterValues))
                    {
                        // Cannot provide parameter values, so cannot create a composition instance.
                        response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                        response.Dialog.Message = string.Format(
                            Resources.ErrorMessage_CompositeGenieInstanceMissing,
                            genieHash,
                            templateId,
                            projectName);
                        response.Result = false;
                        return;
                    }

                    // A cache that is missing or invalid is rebuilt for this project before
                    // hashing. This also covers the case where the lookup above found nothing.
                    if (cache == null || !cache.IsValid)
                    {
                        // The cache is not available for the template id, so we update and get the new cache.
                        cache = CompositionCacheSystem.Instance.AddOrUpdateCache(projectName, templateId);
                    }

                    // The hash is computed again from the stored values against this project's
                    // template. If the project's template differs from the one that produced
                    // genieHash, the two hashes differ and the request is rejected as not
                    // compatible. Case is ignored in the comparison: "AB12" matches "ab12".
                    var generatedHash = cache.InstanceAccessor.GenerateInstanceHash(cache.VisualTemplate, parameterValues);
                    if (generatedHash.Equals(genieHash, StringComparison.OrdinalIgnoreCase))
                    {
                        var alarmFlagSizes = GetAlarmFlagSizes(info);

                        // Generated hash is matched, so the parameter values are valid and we have
                        // a layout ready to be created for this cache with the given values.
                        if (cache.VisualTemplate.TryGetComposition(parameterValues, out var composition))
                        {
                            // The returned hash is not used, because genieHash has already been
                            // confirmed to match the hash these values produce.
                            cache.InstanceAccessor.AddOrUpdateCompositionInstance(
                                projectName,
                                cache.CachedCtmLibraryReference,
                                composition,
                                cache.Metadata,
                                alarmFlagSizes);
                        }
                        else
                        {
                            response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                            response.Dialog.Message = Resources.ErrorMessage_CompositeLayoutMissing;
                            response.Result = false;
                        }
                    }
                    else
                    {
                        // Reached when the values stored for genieHash hash differently under this
                        // project's template.
                        response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                        response.Dialog.Message = string.Format(
                            Resources.ErrorMessage_DestinationTemplateNotCompatible,
                            templateId,
                            projectName,
                            genieHash);
                        response.Result = false;
                    }
                }
                catch (InvalidCacheStoreException ex)
                {
                    // Store and composition failures set the same title; only the message text
                    // differs.
                    response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                    response.Dialog.Message = string.Format(
                        "{0}\n\n{1}", ex.Message, Resources.InstructionMessage_PressOkToAbort);
                    response.Result = false;
                }
                catch (CompositionException cex)
                {
                    response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                    response.Dialog.Message = string.Format(
                        "{0}\n\n{1}", cex.Message, Resources.InstructionMessage_PressOkToAbort);
                    response.Result = false;
                }
                catch (CacheLockException cacheLockException)
                {
                    // Lock contention adds the occupied-lock text and a retry hint, as in the
                    // other entry points.
                    response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                    response.Dialog.Message = string.Format(
                        "{0}\n\n{1}\n\n{2}",
                        cacheLockException.Message,
                        Resources.ErrorMessage_CacheLockOccupied,
                        Resources.InstructionMessage_RetryOperationLater);
                    response.Result = false;
                }
                finally
                {
                    // The callback is invoked on every path, including the early returns and any
                    // exception the catches above do not handle, which still leaves the lambda
                    // after this call.
                    callBack(response);
                }
            };

            ctDrawConnectorRequestQueue.QueueRequest(command);
        }

        /// <summary>
        /// Instantiates a new <see cref="JaldeMex.CtDraw.Composition.Model.Composition"/> instance and adds it to the layout.
        /// </summary>
        public static void InstantiateGenie(
            Action<TaskResponse> callBack,
            ICtLibraryInfo info,
            ICtLayout layout,
            string projectName,
            Guid templateId,
            IReadOnlyDictionary<string, object> parameters,
            int posX,
            int posY)
        {
            Action command = () =>
            {
                // Starts as failure. Only a successful placement at the end sets Result to true.
                var response = new TaskResponse
                {
                    Result = false
                };

                try
                {
                    // Unlike CreateCompositeInstanceInProject, this path always refreshes the
                    // cache for the project before it uses the template.
                    var cache = CompositionCacheSystem.Instance.AddOrUpdateCache(projectName, templateId);
                    var template = cache.VisualTemplate;

                    // Every template parameter starts at its default, in a dictionary whose keys
                    // ignore case. Example: parameters Color (default Red) and Size (default 1)
                    // with the caller giving Size 3 produce Color Red and Size 3.
                    var overridenParameterValues = template.Parameters.ToDictionary(
                        x => x.Key,
                        x => x.Value.DefaultValue,
                        StringComparer.OrdinalIgnoreCase);

                    foreach (var parameter in parameters)
                    {
                        // Any caller key that the template does not define aborts the whole
                        // request, even when the other keys are valid. Nothing is stored or placed
                        // in that case.
                        if (!template.Parameters.ContainsKey(parameter.Key))
                        {
                            response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                            response.Dialog.Message = string.Format(Resources.ErrorMessage_InvalidParameterReference, parameter.Key);
                            response.Result = false;
                            return;
                        }

                        // Because the dictionary ignores case, an accepted key writes over the
                        // default entry even when its case differs from the template's spelling.
                        overridenParameterValues[parameter.Key] = parameter.Value;
                    }

                    // Update composition layout.
                    var genieHash = cache.InstanceAccessor.GenerateInstanceHash(template, overridenParameterValues);
                    // The sizes take part in the staleness check and are stored with the instance
                    // when it is rebuilt.
                    var alarmFlagSizes = GetAlarmFlagSizes(info);
                    // The instance is rebuilt when it is missing, or when its stored metadata or
                    // alarm flag sizes no longer match the cache and the library. Otherwise the
                    // existing instance is placed as it is.
                    if (!cache.InstanceAccessor.CompositionInstanceExists(genieHash)
                        || !cache.InstanceAccessor.IsMetadataMatchTo(genieHash, cache.Metadata)
                        || !cache.InstanceAccessor.IsAlarmFlagMatchTo(genieHash, alarmFlagSizes))
                    {
                        if (template.TryGetComposition(overridenParameterValues, out var composition))
                        {
                            // The hash from AddOrUpdateCompositionInstance replaces the generated
                            // one, so placement uses the key the store returned.
                            genieHash = cache.InstanceAccessor.AddOrUpdateCompositionInstance(
                                projectName,
                                cache.CachedCtmLibraryReference,
                                composition,
                                cache.Metadata,
                                alarmFlagSizes);
                        }
                        else
                        {
                            response.Dialog.Title = Resources.ErrorTitle_CompositeLayoutMissing;
                            response.Dialog.Message = Resources.ErrorMessage_CompositeLayoutMissing;
                            response.Result = false;
                            return;
                        }
                    }

                    // Place the composition at the given position.
                    var isInstantiated = layout.PlaceCompositeGenie(cache.CachedCtmLibraryReference, genieHash, posX, posY);
                    // Placement failure is reported as a failed instantiation and leaves Result
                    // false.
                    if (!isInstantiated)
                    {
                        response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                        // Both format arguments are the template id in the "B" form, which is the
                        // GUID enclosed in braces.
                        response.Dialog.Message = string.Format(
                            Resources.ErrorMessage_InstantiateFailed,
                            templateId.ToString("B"),
                            templateId.ToString("B"));
                        response.Result = false;
                        return;
                    }

                    // Reached only after the instance exists and has been placed at posX, posY.
                    response.Result = true;
                }
                catch (InvalidCacheStoreException ex)
                {
                    response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                    response.Dialog.Message = string.Format(
                        "{0}\n\n{1}", ex.Message, Resources.InstructionMessage_PressOkToAbort);
                    response.Result = false;
                }
                catch (CacheLockException cacheLockException)
                {
                    response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                    response.Dialog.Message = string.Format(
                        "{0}\n\n{1}\n\n{2}",
                        cacheLockException.Message,
                        Resources.ErrorMessage_CacheLockOccupied,
                        Resources.InstructionMessage_RetryOperationLater);
                    response.Result = false;
                }
                finally
                {
                    callBack(response);
                }
            };
            // The method returns once the command is queued, and the result comes only through
            // callBack.
            ctDrawConnectorRequestQueue.QueueRequest(command);
        }

        #endregion

        #region Composite Genie Management

        /// <summary>
        /// Updates an existing Composite Genie instance.
        /// </summary>
        public static void ModifyGenieCompositeInstance(
            ICtLibraryInfo info,
            ICtLayout layout,
            IntPtr owner,
            string projectName,
            Guid templateId,
            string genieHash,
            short oldGenieInstance)
        {
            // Queued; runs the modify flow later on the queue thread against the owner window.
            Action command = () =>
            {
                try
                {
                    // Brackets the flow with the lParam one send in the finally block, as in the
                    // interactive InstantiateGenie.
                    NativeMethods.SendMessage(owner, MessageEnableFrameAndTools, IntPtr.Zero, IntPtr.Zero);

                    // updatedCache and initialParameterValues are set either by the normal refresh
                    // or by the fallback in the catch below. If initialParameterValues is still
                    // null afterwards, the values have yet to be loaded.
                    ICompositionCache updatedCache;
                    IReadOnlyDictionary<string, object> initialParameterValues = null;
                    try
                    {
                        // The refresh can throw InvalidCacheStoreException. The fallback then uses
                        // the cache the project already holds, but only when that cache is valid
                        // and stores values for genieHash.
                        updatedCache = CompositionCacheSystem.Instance.AddOrUpdateCache(projectName, templateId);
                    }
                    catch (InvalidCacheStoreException cacheException)
                    {
                        if (CompositionCacheSystem.Instance.TryGetCacheFromProject(projectName, templateId, out updatedCache))
                        {
                            // The values are loaded before the message box, so they are kept for
                            // the dialog. The message only informs the user, and OK continues the
                            // edit with those values.
                            if (CompositionCacheSystem.Instance.TryGetCacheInstanceParameters(updatedCache.Id, genieHash, out initialParameterValues, projectName)
                                && updatedCache.IsValid)
                            {
                                // Provide user info in case they prefer cancelling the operation.
                                UIRequestHelper.ShowMessageBox(
                                    Win32WindowHandler.ToWin32Window(owner),
                                    string.Format(
                                        "{0}\n\n{1}",
                                        cacheException.Message,
                                        Resources.InstructionMessage_PressOkToViewParameterValues),
                                    Resources.ErrorTitle_CannotResolveCompositeGenieInstance,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                            }
                            else
                            {
                                // Show error and abort the operation.
                                UIRequestHelper.ShowMessageBox(
                                    Win32WindowHandler.ToWin32Window(owner),
                                    string.Format(
                                        "{0}\n\n{1}\n\n{2}",
                                        cacheException.Message,
                                        Resources.ErrorMessage_CannotFindParameterValues,
                                        Resources.InstructionMessage_PressOkToAbort),
                                    Resources.ErrorTitle_CannotResolveCompositeGenieInstance,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                                // Without valid stored values the edit cannot start from the
                                // instance's settings, so the operation ends here.
                                return;
                            }
                        }
                        else
                        {
                            // Show error and abort the operation.
                            UIRequestHelper.ShowMessageBox(
                                Win32WindowHandler.ToWin32Window(owner),
                                string.Format(
                                    "{0}\n\n{1}\n\n{2}",
                                    cacheException.Message,
                                    Resources.ErrorMessage_CannotFindParameterValues,
                                    Resources.InstructionMessage_PressOkToAbort),
                                Resources.ErrorTitle_CannotResolveCompositeGenieInstance,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            // No cache is known for the project at all, so there is nothing to
                            // fall back on.
                            return;
                        }
                    }
                    catch (CacheLockException cacheLockException)
                    {
                        // Show error request user to try later and abort the operation.
                        UIRequestHelper.ShowMessageBox(
                            Win32WindowHandler.ToWin32Window(owner),
                            string.Format(
                                "{0}\n\n{1}\n\n{2}",
                                cacheLockException.Message,
                                Resources.ErrorMessage_CacheLockOccupied,
                                Resources.InstructionMessage_RetryOperationLater),
                            Resources.ErrorTitle_CannotResolveCompositeGenieInstance,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        // Lock contention ends the modify operation at once, with a hint to retry
                        // later.
                        return;
                    }

                    // From here the flow is the same whether the cache came from the refresh or
                    // from the fallback.
                    var visualTemplate = updatedCache.VisualTemplate;
                    // Materialized once and used both by the dialog and, if needed, to build
                    // default values.
                    var parameters = visualTemplate.Parameters.Values.ToArray();
                    // Skipped when the fallback path has already loaded values. Otherwise the
                    // values stored for the instance are looked up, and the defaults are used if
                    // none are found.
                    if (initialParameterValues == null
                        && !CompositionCacheSystem.Instance.TryGetCacheInstanceParameters(
                            updatedCache.Id,
                            genieHash,
                            out initialParameterValues,
                            projectName))
                    {
                        // Could not retrieve initial values, so we use the defaults.
                        UIRequestHelper.ShowMessageBox(
                            Win32WindowHandler.ToWin32Window(owner),
                            string.Format(
                                "{0}\n\n{1}",
                                Resources.ErrorMessage_CannotFindParameterValues,
                                Resources.InstructionMessage_PressOkToUseDefaultValues),
                            Resources.ErrorTitle_CannotResolveCompositeGenieInstance,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        // The defaults are keyed by parameter name with the default comparer.
                        // Names that differ only in case would collide, and ToDictionary would
                        // throw ArgumentException.
                        initialParameterValues = parameters.ToDictionary(parameter => parameter.Name, parameter => parameter.DefaultValue);
                    }

                    var viewModel = new ModifyParametersViewModel(
                        visualTemplate.Guid,
                        visualTemplate.Name,
                        new ParametersViewModel(parameters, initialParameterValues, false));

                    // Commits each OK press from the dialog: it stores the composition built from
                    // the edited values and swaps the placed genie for the new hash.
                    Func<IReadOnlyDictionary<string, object>, bool> appendCommitCompositionToCache = values =>
                    {
                        var alarmFlagSizes = GetAlarmFlagSizes(info);
                        if (visualTemplate.TryGetComposition(values, out var compositionInstance))
                        {
                            var newGenieHash = updatedCache.InstanceAccessor.AddOrUpdateCompositionInstance(
                                projectName,
                                updatedCache.CachedCtmLibraryReference,
                                compositionInstance,
                                updatedCache.Metadata,
                                alarmFlagSizes);

                            // oldGenieInstance tells the layout which placed genie to replace. A
                            // failure throws, which ends the dialog loop, and the
                            // CompositionException catch below reports it.
                            if (!layout.ReplaceCompositeGenieInstance(updatedCache.CachedCtmLibraryReference, newGenieHash, oldGenieInstance))
                            {
                                throw new CompositionException(Resources.ErrorMessage_FailedToPlaceComposite);
                            }

                            return true;
                        }

                        return false;
                    };

                    // The result is not needed; success has already replaced the genie in the
                    // layout.
                    EditCompositeGenieInstanceWithParametersDialog(owner, viewModel, appendCommitCompositionToCache);
                }
                catch (OperationCanceledException)
                {
                    // Noop
                }
                catch (VisualTemplateException vtException)
                {
                    var msg = string.Format(
                        Resources.ErrorFormat_MessageAndLineInfo,
                        vtException.Message,
                        vtException.LineNumber,
                        vtException.LinePosition,
                        '\n');

                    UIRequestHelper.ShowMessageBox(Win32WindowHandler.ToWin32Window(owner), msg,
                        Resources.ErrorTitle_InvalidTemplate, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (XmlException xmlException)
                {
                    UIRequestHelper.ShowMessageBox(Win32WindowHandler.ToWin32Window(owner),
                        string.Format("{0}\n\n{1}", xmlException.Message, Resources.InstructionMessage_PressOkToAbort),
                        Resources.ErrorTitle_InvalidTemplate, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (InvalidCacheStoreException ex)
                {
                    UIRequestHelper.ShowMessageBox(Win32WindowHandler.ToWin32Window(owner),
                        string.Format("{0}\n\n{1}", ex.Message, Resources.InstructionMessage_PressOkToAbort),
                        Resources.ErrorTitle_UnableToInstantiate, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (CompositionException cex)
                {
                    UIRequestHelper.ShowMessageBox(Win32WindowHandler.ToWin32Window(owner),
                        string.Format("{0}\n\n{1}", cex.Message, Resources.InstructionMessage_PressOkToAbort),
                        Resources.ErrorTitle_UnableToInstantiate, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on every exit, including the early returns inside the cache fallback
                    // above.
                    NativeMethods.SendMessage(owner, MessageEnableFrameAndTools, IntPtr.Zero, new IntPtr(1));
                }
            };

            ctDrawConnectorRequestQueue.QueueRequest(command);
        }

        /// <summary>
        /// Finds an error for missing composition(s) from a Composite Genie from inside a Composite Genie
        /// </summary>
        public static void DiagnoseBrokenTemplate(
            Action<TaskResponse> callBack,
            string projectName,
            Guid templateId,
            ICtLibraryInfo ctLibraryInfo)
        {
            // Built before queueing and captured by the lambda. The callback receives this preset
            // only when an exception escapes before TryGetVisualTemplate returns: there is no
            // catch here, and the finally block still runs.
            var response = new TaskResponse
            {
                Result = false,
                Dialog = new ErrorDialog
                {
                    Title = "Failed to load Composite Genie",
                    Message = string.Format("Could not load one or more referenced genies for composite {0}.\nAre you missing an include project?", templateId)
                }
            };

            Action command = () =>
            {
                try
                {
                    // Replaces the preset response entirely. Result is true from here unless a
                    // later check clears it, so a template with no detected problem is reported
                    // with Result true.
                    response = TryGetVisualTemplate(projectName, templateId, out var visualTemplate);
                    if (!response.Result)
                    {
                        // Failed to get the template.
                        return;
                    }

                    // Get all included projects.
                    if (!TryGetIncludeProjects(projectName, out var includeProject))
                    {
                        // An unknown project is reported through the response instead of by
                        // throwing.
                        response.Result = false;
                        response.Dialog.Title = Resources.ErrorTitle_FailedToLoadCompositeGenie;
                        response.Dialog.Message = string.Format(Resources.ErrorMessage_ProjectNotFound, projectName);
                        return;
                    }

                    // The same include check as CheckVisualTemplateProjectsAreIncluded, but
                    // reported through the response instead of a message box.
                    var referencedProjects = visualTemplate.ContentItems.Select(reference => reference.Project).Distinct(StringComparer.OrdinalIgnoreCase);
                    var missingProjects = referencedProjects.Except(includeProject, StringComparer.OrdinalIgnoreCase).ToList();
                    if (missingProjects.Count > 0)
                    {
                        response.Result = false;
                        response.Dialog.Title = Resources.ErrorTitle_FailedToLoadCompositeGenie;
                        // Missing projects are joined with ", ", and '\n' is passed as an extra
                        // format argument.
                        response.Dialog.Message = string.Format(Resources.ErrorMessage_ContentItemProjectsMissing, templateId, string.Join(", ", missingProjects), '\n');
                        return;
                    }

                    // Try Get all composition reference definitions.
                    try
                    {
                        // The parse result is discarded. Only a VisualTemplateException thrown
                        // from it changes the response.
                        TemplateParser.Parse(visualTemplate.TemplateDocument, ctLibraryInfo);
                    }
                    catch (VisualTemplateException ex)
                    {
                        response.Result = false;
                        response.Dialog.Title = Resources.ErrorTitle_FailedToLoadCompositeGenie;
                        var msg = string.Format(
                           Resources.ErrorFormat_MessageAndLineInfo,
                           ex.Message,
                           ex.LineNumber,
                           ex.LinePosition,
                           '\n');
                        // The line-info text is nested as the second argument of the
                        // invalid-template format.
                        response.Dialog.Message = string.Format(Resources.ErrorMessage_InvalidTemplate, templateId, msg, '\n');
                    }
                }
                finally
                {
                    // The callback runs on every path, including the early returns.
                    callBack(response);
                }

            };

            ctDrawConnectorRequestQueue.QueueRequest(command);
        }

        /// <summary>
        /// Refreshes stale composite genie instances in one project or in its whole include tree,
        /// and reports the hash changes per project, or Cancel if the user stops.
        /// </summary>
        public static void UpdateCompositeGenieInstances(
            Action<CtDrawConnectorResponses.UpdateInstancesResponse> callback, 
            IntPtr owner,
            ICtLibraryInfo info,
            string projectName,
            bool updateIncludes)
        {
            Action command = () =>
            {
                try
                {
                    IEnumerable<string> projectNames;
                    // With updateIncludes set, the whole include tree is processed breadth-first,
                    // starting from the tree found for projectName.
                    if (updateIncludes)
                    {
                        // Get all included projects.
                        if (!TryGetIncludeProjects(projectName, out projectNames))
                        {
                            UIRequestHelper.ShowMessageBox(
                                Win32WindowHandler.ToWin32Window(owner),
                                string.Format("{0}\n\n{1}",
                                    string.Format(Resources.ErrorMessage_ProjectNotFound, projectName),
                                    Resources.InstructionMessage_PressOkToAbort),
                                Resources.ErrorTitle_CannotUpdateCompositeGenie,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            // Thrown after the message so that the catch below reports Cancel
                            // instead of Finish.
                            throw new OperationCanceledException();
                        }
                    }
                    else
                    {
                        // Only update the target project
                        projectNames = new List<string> { projectName };
                    }

                    // Holds the changes per project, with keys that ignore case. A project name
                    // that appears twice in the sequence would overwrite its earlier entry.
                    var instanceChanges = new Dictionary<string, IReadOnlyCollection<CtDrawConnectorResponses.CompositionInstanceChange>>(StringComparer.OrdinalIgnoreCase);
                    // Read once and reused for every project and instance in this run.
                    var alarmFlagSizes = GetAlarmFlagSizes(info);
                    // The progress window is disposed when the loop ends and also when
                    // cancellation leaves the block.
                    using (var progress = ProgressIndicatorWindow.ShowUpdateCompositeGeniesProgress(owner))
                    {
                        foreach (var project in projectNames)
                        {
                            // Both bars restart for each project. The primary bar follows the
                            // caches and the secondary bar follows the instances of the current
                            // cache.
                            progress.PrimaryProgress.Reset();
                            progress.SecondaryProgress.Reset();
                            progress.SetProject(project);
                            // A cancellation raised inside the project loop leaves both loops, and
                            // the catch below reports Cancel without the partial changes.
                            UpdateCompositeGenieInstancesInProject(owner, progress, project, alarmFlagSizes, out var changes);

                            instanceChanges[project] = changes;
                        }
                    }

                    // callback may be null. The work still runs and its result is dropped.
                    callback?.Invoke(CtDrawConnectorResponses.UpdateInstancesResponse.Finish(instanceChanges));
                }
                catch (OperationCanceledException)
                {
                    // Covers the project-not-found abort and every No, Cancel or interrupt raised
                    // by the per-project method.
                    callback?.Invoke(CtDrawConnectorResponses.UpdateInstancesResponse.Cancel());
                }
            };

            ctDrawConnectorRequestQueue.QueueRequest(command);
        }

        /// <summary>
        /// Deletes orphan genie pages from the composition caches of one project or of its include
        /// tree, under a progress window.
        /// </summary>
        public static void PackCompositeGenieInstances(
            Action<CtDrawConnectorResponses.PackCompositeGenieInstancesResponse> callback,
            IntPtr owner,
            string projectName,
            bool packIncludes,
            IReadOnlyCollection<LibraryPage> orphanGenies)
        {
            Action command = () =>
            {
                try
                {
                    IEnumerable<string> projectNames;
                    if (packIncludes)
                    {
                        // Get all included projects.
                        if (!TryGetIncludeProjects(projectName, out projectNames))
                        {
                            UIRequestHelper.ShowMessageBox(
                                Win32WindowHandler.ToWin32Window(owner),
                                string.Format(
                                    "{0}\n\n{1}",
                                    string.Format(Resources.ErrorMessage_ProjectNotFound, projectName),
                                    Resources.InstructionMessage_PressOkToAbort),
                                Resources.ErrorTitle_CannotUpdateCompositeGenie,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            throw new OperationCanceledException();
                        }
                    }
                    else
                    {
                        // Only pack the target project
                        projectNames = new List<string> { projectName };
                    }

                    var instanceChanges = new Dictionary<string, IReadOnlyCollection<CtDrawConnectorResponses.CompositionInstanceChange>>(StringComparer.OrdinalIgnoreCase);
                    // Collects the removed instances from all projects into one list for the
                    // Finish response.
                    var removedInstanceList = new List<CtDrawConnectorResponses.CompositeGenieInstanceInfo>();
                    using (var progress = ProgressIndicatorWindow.ShowPackCompositeGeniesProgress(owner))
                    {
                        foreach (var project in projectNames)
                        {
                            progress.PrimaryProgress.Reset();
                            progress.SecondaryProgress.Reset();
                            progress.SetProject(project);
                            // A local copy of the project name used inside the filter lambda.
                            var projectToPack = project;
                            // Only the orphan pages whose ProjectName matches this project,
                            // ignoring case, are passed. ToList runs the filter before the call.
                            PackCompositeGenieInstancesInProject(
                                owner, 
                                progress, 
                                projectToPack, 
                                orphanGenies.Where(orphan => orphan.ProjectName.Equals(projectToPack, StringComparison.OrdinalIgnoreCase)).ToList(), 
                                out var removedInstances);
                            removedInstanceList.AddRange(removedInstances);
                        }
                    }

                    // Sent only when all projects have been processed without cancellation.
                    callback?.Invoke(CtDrawConnectorResponses.PackCompositeGenieInstancesResponse.Finish(removedInstanceList));
                }
                catch (OperationCanceledException)
                {
                    callback?.Invoke(CtDrawConnectorResponses.PackCompositeGenieInstancesResponse.Cancel());
                }
            };

            ctDrawConnectorRequestQueue.QueueRequest(command);
        }

        /// <summary>
        /// Shows an update-pages progress window from the queued command and passes it to the
        /// callback. This method does not dispose it.
        /// </summary>
        public static void CreateUpdatePagesProgressIndicator(Action<CtDrawConnectorResponses.CreateProgressIndicatorResponse> callback, IntPtr owner)
        {
            Action command = () =>
            {
                var progress = ProgressIndicatorWindow.ShowUpdatePagesProgress(owner);
                callback?.Invoke(CtDrawConnectorResponses.CreateProgressIndicatorResponse.Finish(progress));
            };

            ctDrawConnectorRequestQueue.QueueRequest(command);
        }

        /// <summary>
        /// Gets all included projects from given project [breadth-first].
        /// </summary>
        public static bool TryGetIncludeProjects(string topProjectName, out IEnumerable<string> includeProjectNames)
        {
            // includeProjectNames is null on every false return.
            includeProjectNames = null;
            // Any error code other than SUCCESS makes the lookup fail.
            var error = ScadaSystem.GetProjectTrees(out var projectTrees);
            if (error.ErrorCode != ErrorCode.SUCCESS)
            {
                return false;
            }

            // Project names are matched ignoring case, and the first matching tree is used.
            var tree = projectTrees.FirstOrDefault(x => x.ProjectName.Equals(topProjectName, StringComparison.OrdinalIgnoreCase));
            if (tree == null)
            {
                // Preventing against a user specifying a bogus project.
                return false;
            }

            // The Select is not materialized, so each enumeration of the result walks the tree
            // again.
            includeProjectNames = tree.BreadthFirstTraversal().Select(subTree => subTree.ProjectName);
            return true;
        }


        /// <summary>
        /// Shows a message and returns false when projectName is unknown, or when the template's
        /// content items name projects outside its include tree. True means every referenced
        /// project can be reached.
        /// </summary>
        private static bool CheckVisualTemplateProjectsAreIncluded(
            IWin32Window parentWindow,
            IVisualTemplate visualTemplate,
            string projectName)
        {
            // Get all included projects.
            if (!TryGetIncludeProjects(projectName, out var includeProject))
            {
                UIRequestHelper.ShowMessageBox(
                    parentWindow,
                    string.Format(Resources.ErrorMessage_ProjectNotFound, projectName),
                    Resources.ErrorTitle_ProjectNotFound,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            // Example: content items from "Lib1", "lib1" and "Core", with includes "Main" and
            // "Core", give the distinct projects "Lib1" and "Core"; Except then leaves "Lib1" as
            // missing.
            var referencedProjects = visualTemplate.ContentItems
                .Select(reference => reference.Project)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            var missingProjects = referencedProjects.Except(includeProject, StringComparer.OrdinalIgnoreCase).ToList();
            if (missingProjects.Count > 0)
            {
                UIRequestHelper.ShowMessageBox(
                    parentWindow,
                   string.Format(
                       Resources.ErrorMessage_RequiredProjectsNotIncluded,
                       projectName,
                       string.Join(", ", missingProjects),
                       '\n'),
                    Resources.ErrorTitle_RequiredProjectsNotIncluded,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        // Find templates folder and its target project, includes Primary target project.
        private static bool TryGetTemplateLocation(string projectName, out string templateLocation)
        {
            ScadaSystem.GetProjectTrees(out var trees);
            // templateLocation is the empty string on every false return.
            templateLocation = string.Empty;
            var tree = trees.FirstOrDefault(x => x.ProjectName.Equals(projectName, StringComparison.OrdinalIgnoreCase));
            if (tree == null)
            {
                // Preventing against a user specifying a bogus project.
                return false;
            }

            // The query object is disposed when the using block ends, including on the returns
            // inside it.
            ScadaSystem.CreateQuery("TemplateRepository", out var templatesQueryable);
            using (templatesQueryable)
            {
                // Only templates that are located in the target project or its included projects.
                var templateEntities = templatesQueryable.WhereIsFromProjectTree(tree).ToList();

                // No templates anywhere in the tree means there is nothing to pick from.
                if (templateEntities.Count == 0)
                {
                    return false;
                }

                // Example: Main includes A and then B, and templates exist only in B. Main and A
                // are skipped, and the location becomes B's Path joined with "Composite Genies".
                foreach (var projectTreeNode in tree.BreadthFirstTraversal())
                {
                    // The .Exists() method takes first target project then first found.
                    // That will allow us to pick any templates from any of the included projects.
                    if (templateEntities.Exists(e => e.GetProjectName().Equals(projectTreeNode.ProjectName, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The location is a fixed subfolder of the Path property of the first
                        // matching project, cast to string.
                        templateLocation = Path.Combine((string)projectTreeNode.ProjectEntity["Path"].Value, "Composite Genies");
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Finds exactly one template by id in the include tree of projectName. The cases it
        /// handles are reported in the returned response instead of by throwing, and visualTemplate
        /// is set only when Result stays true.
        /// </summary>
        private static TaskResponse TryGetVisualTemplate(
            string projectName,
            Guid templateId,
            out IVisualTemplate visualTemplate)
        {
            visualTemplate = null;
            var response = new TaskResponse
            {
                Result = true
            };

            // An unknown project is reported in the response.
            ScadaSystem.GetProjectTrees(out var trees);
            var tree = trees.FirstOrDefault(x => x.ProjectName.Equals(projectName, StringComparison.OrdinalIgnoreCase));
            if (tree == null)
            {
                // Preventing against a user specifying a bogus project.
                response.Dialog.Title = Resources.ErrorTitle_ProjectNotFound;
                response.Dialog.Message = string.Format(Resources.ErrorMessage_ProjectNotFound, projectName);
                response.Result = false;
                return response;
            }


            // The query is disposed at the end of the using block, including on the early returns
            // inside it.
            ScadaSystem.CreateQuery("TemplateRepository", out var templatesQueryable);
            using (templatesQueryable)
            {
                try
                {
                    // Query all visual template XML and filter on parameters. Parse the content of the xml document
                    // See EntityDefinitions for query details.
                    var templateEntities = templatesQueryable
                        .WhereIsFromProjectTree(tree)
                        .WhereIdMatches(templateId)
                        .ToList();

                    // No template with this id exists anywhere in the tree.
                    if (templateEntities.Count == 0)
                    {
                        response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                        response.Dialog.Message = string.Format(Resources.ErrorMessage_TemplateNotFound, templateId);
                        response.Result = false;
                        return response;
                    }

                    // Several matches are an error listing where they are. Example: with 12
                    // matches, entries 0 to 9 are written, then "..." at n = 10 and the loop
                    // stops. With exactly 10, all are listed and no "..." appears.
                    if (templateEntities.Count > 1)
                    {
                        var msgBuilder = new StringBuilder();
                        msgBuilder.AppendLine(Resources.Message_ListTemplates);

                        for (int n = 0; n < templateEntities.Count; n++)
                        {
                            if (n < 10)
                            {
                                msgBuilder.AppendLine(string.Format("  {0}: {1}", templateEntities[n].GetProjectName(), Path.GetFileName(templateEntities[n].GetPath())));
                            }
                            else
                            {
                                msgBuilder.AppendLine("...");
                                break;
                            }
                        }

                        response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                        response.Dialog.Message = string.Format(Resources.ErrorMessage_DuplicateTemplateWithSameId, templateId, msgBuilder, '\n');
                        response.Result = false;
                        return response;
                    }

                    // An entity can carry a parse exception instead of a usable template. Its line
                    // info is shown through the invalid-template message.
                    var exception = templateEntities[0].GetException();
                    if (exception != null)
                    {
                        var msg = string.Format(
                           Resources.ErrorFormat_MessageAndLineInfo,
                           exception.Message,
                           exception.LineNumber,
                           exception.LinePosition,
                           '\n');
                        response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                        response.Dialog.Message = string.Format(Resources.ErrorMessage_InvalidTemplate, templateId, msg, '\n');
                        response.Result = false;
                        return response;
                    }

                    // Reached only when exactly one entity matched and it holds no parse
                    // exception.
                    visualTemplate = templateEntities[0].GetTemplate();
                }
                catch (SCADASystemException ex)
                {
                    // SCADA system errors from the query are turned into a failed response instead
                    // of leaving the method.
                    response.Dialog.Title = Resources.ErrorTitle_UnableToInstantiate;
                    response.Dialog.Message = string.Format(Resources.ErrorMessage_SCADASystemError, ex.Message);
                    response.Result = false;
                    return response;
                }
            }

            return response;
        }

        /// <summary>
        /// Brings every composition instance of one project up to date with current metadata and
        /// alarm flag sizes, asking the user about values that are no longer valid. Hash changes go
        /// out through instanceChanges. Choosing No or Cancel, or an interrupt, throws
        /// OperationCanceledException.
        /// </summary>
        private static void UpdateCompositeGenieInstancesInProject(
            IntPtr owner,
            IUpdateProgressHost progressIndicator,
            string projectName,
            IReadOnlyCollection<System.Windows.Size> alarmFlagSizes,
            out IReadOnlyCollection<CtDrawConnectorResponses.CompositionInstanceChange> instanceChanges)
        {
            // The out parameter is bound to the list at once. Entries added later, including by
            // the dialog commit lambda, reach the caller, and an early return still gives an empty
            // collection instead of null.
            var instanceChangesList = new List<CtDrawConnectorResponses.CompositionInstanceChange>();
            instanceChanges = instanceChangesList;
            // An empty default. It is replaced on success, and the failure path returns before
            // reading it.
            IReadOnlyDictionary<Guid, UpdateCacheResult> updateCacheResults = new Dictionary<Guid, UpdateCacheResult>();
            try
            {
                // Refreshes every cache of the project. Failures that affect only one cache come
                // back inside its UpdateCacheResult instead of being thrown.
                updateCacheResults = CompositionCacheSystem.Instance.UpdateAllExistingCache(projectName);
            }
            catch (InvalidCacheStoreException cacheException)
            {
                // The inner exception's message is preferred when there is one, as in the other
                // cache error messages of this class.
                var message = string.Format(
                    "{0}\n\n{1}\n{2}\n\n{3}",
                    string.Format(Resources.ErrorMessage_CacheUpdateInterruptedInProject, projectName),
                    Resources.Message_DisplayErrorDetail,
                    cacheException.InnerException == null ? cacheException.Message : cacheException.InnerException.Message,
                    string.Format(Resources.InstructionMessage_ContinueOperationYesNo_SkipAllInstancesInProject, projectName));

                var result = UIRequestHelper.ShowMessageBox(
                    Win32WindowHandler.ToWin32Window(owner),
                    message,
                    Resources.ErrorTitle_CannotUpdateCompositeGenie,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Error);

                // No cancels the whole run. Yes skips this project and leaves its change list
                // empty.
                if (result == DialogResult.No)
                {
                    throw new OperationCanceledException();
                }

                return;
            }

            var results = updateCacheResults.Values.ToList();
            if (results.Count == 0)
            {
                // There are no composition instances to update.
                return;
            }

            // Track the parameter filter selection to persist across compositions being updated.
            var isFilterValidParameterSelected = true;

            // One pass per refreshed cache; the primary bar advances after each one.
            for (int k = 0; k < results.Count; k++)
            {
                var updateCacheResult = results[k];
                var updatedCache = updateCacheResult.Cache;

                progressIndicator.SecondaryProgress.Reset();
                // The secondary bar restarts for each cache and is labelled with the cache's name.
                progressIndicator.SecondaryProgress.SetContext(updatedCache.Name);

                try
                {
                    // A cache whose refresh failed can still be skipped quietly when it holds no
                    // instances. Otherwise its stored exception is thrown again; only an
                    // InvalidCacheStoreException is caught by the per-cache handler below, and
                    // other types leave this method.
                    if (updateCacheResult.Exception != null)
                    {
                        if (!updateCacheResult.Cache.InstanceAccessor.GetAllInstanceHash().Any())
                        {
                            // There are no composition instances to update.
                            progressIndicator.PrimaryProgress.SetProgress(CalculatePercent(k + 1, results.Count));
                            continue;
                        }

                        throw updateCacheResult.Exception;
                    }

                    var visualTemplate = updatedCache.VisualTemplate;
                    // One migrator serves every instance of this cache. AddParameterValueMigration
                    // calls made after the user corrects one instance come before
                    // ApplyMigratedParameterValues runs for the next instance.
                    var parameterValuesMigrator = new ParameterValuesMigrationHelper(visualTemplate);
                    // The hashes are copied to a list before the loop, because the loop adds and
                    // updates instances in the same accessor.
                    var genieHashes = updatedCache.InstanceAccessor.GetAllInstanceHash().ToList();
                    for (int j = 0; j < genieHashes.Count; j++)
                    {
                        // instanceCommittedToCache decides whether the skip-or-cancel error prompt
                        // appears after this instance, and lastCommitError supplies its detail
                        // text.
                        var instanceCommittedToCache = false;
                        string lastCommitError = null;
                        var instanceHash = genieHashes[j];
                        try
                        {
                            // Only instances with stale stored metadata or alarm flag sizes are
                            // reworked; the others count as committed straight away.
                            if (!updatedCache.InstanceAccessor.IsMetadataMatchTo(instanceHash, updatedCache.Metadata)
                                || !updatedCache.InstanceAccessor.IsAlarmFlagMatchTo(instanceHash, alarmFlagSizes))
                            {
                                // The meta data are not up-to-date, so we recreate the composition instance for the existing one.
                                var currentParameterValues = updatedCache.InstanceAccessor.GetCompositionInstanceParameters(instanceHash);
                                var persistedParameterValues = updatedCache.InstanceAccessor.GetParameterValueMigrations(instanceHash);
                                var invalidParameters = visualTemplate.Parameters.Values.GetInvalidParameters(persistedParameterValues).ToArray();
                                IReadOnlyDictionary<string, object> initialParameterValues;
                                // Persisted values are used only when some exist and all of them
                                // pass validation. Otherwise the current values go through the
                                // migrator and are validated again.
                                if (persistedParameterValues.Count == 0 || invalidParameters.Any())
                                {
                                    // The parameter values were never re-adapted' or the changes were not persisted,
                                    // so we bring the parameter values up-to-date and double check.
                                    initialParameterValues = parameterValuesMigrator.ApplyMigratedParameterValues(currentParameterValues);
                                    invalidParameters = visualTemplate.Parameters.Values.GetInvalidParameters(initialParameterValues).ToArray();
                                }
                                else
                                {
                                    initialParameterValues = persistedParameterValues;
                                }

                                // Values that are still invalid after migration need the user.
                                // Valid values are rebuilt without any dialog.
                                if (invalidParameters.Any())
                                {
                                    // The parameter values need to be modified by the user.
                                    Func<IReadOnlyDictionary<string, object>, bool> commitParameterValuesToInstance = correctedValues =>
                                    {
                                        // The corrected values from the dialog are laid over a
                                        // copy of the initial values whose keys ignore case, so a
                                        // parameter the dialog does not return keeps its initial
                                        // value.
                                        var parameterValues = initialParameterValues.ToDictionary(
                                            kvp => kvp.Key,
                                            kvp => kvp.Value,
                                            StringComparer.OrdinalIgnoreCase);
                                        foreach (var correctedKey in correctedValues.Keys)
                                        {
                                            parameterValues[correctedKey] = correctedValues[correctedKey];
                                        }

                                        if (visualTemplate.TryGetComposition(parameterValues, out var compositionInstance))
                                        {
                                            var newInstanceHash = updatedCache.InstanceAccessor.AddOrUpdateCompositionInstance(
                                                projectName,
                                                updatedCache.CachedCtmLibraryReference,
                                                compositionInstance,
                                                updatedCache.Metadata,
                                                alarmFlagSizes);

                                            // Only real hash changes are recorded, as the cache id
                                            // with the old and the new hash.
                                            if (instanceHash != newInstanceHash)
                                            {
                                                // Track the changes for later
                                                instanceChangesList.Add(new CtDrawConnectorResponses.CompositionInstanceChange(
                                                    updatedCache.Id,
                                                    instanceHash,
                                                    newInstanceHash));
                                            }

                                            return true;
                                        }

                                        return false;
                                    };

                                    var dialogPromptMessage = string.Format(
                                        "One or more parameter values of the current instance are not valid according to the composite genie template '{0}' with template ID '{1}'",
                                        visualTemplate.Name,
                                        visualTemplate.Guid);

                                    var optionsMessage = "Would you like to see presentation options in an attempt to correct the instance manually?";
                                    var buttonOptions = "Press 'Yes' to see presentation options.\nPress 'No' to not update the composite genie instance.\nPress 'Cancel' to abort the entire operation.";

                                    // Give user option to update the values via dialog.
                                    var dialogMessage = string.Format("{0}\n\n{1}\n\n{2}", dialogPromptMessage, optionsMessage, buttonOptions);

                                    // Yes opens the parameters dialog, Cancel aborts the whole
                                    // run, and No or any other result skips the instance without
                                    // the error prompt.
                                    var result = UIRequestHelper.ShowMessageBox(
                                        Win32WindowHandler.ToWin32Window(owner),
                                        dialogMessage,
                                        Resources.ErrorTitle_CannotUpdateCompositeGenie,
                                        MessageBoxButtons.YesNoCancel,
                                        MessageBoxIcon.Warning);
                                    switch (result)
                                    {
                                        case DialogResult.Yes:
                                            // The filter choice from the previous dialog in this
                                            // project run is reused; the first dialog starts with
                                            // it set to true.
                                            var parametersViewModel = new ParametersViewModel(visualTemplate.Parameters.Values, initialParameterValues, isFilterValidParameterSelected);
                                            var viewModel = new ModifyParametersViewModel(visualTemplate.Guid, visualTemplate.Name, parametersViewModel);
                                            // When the dialog ends without a commit, no migrations
                                            // or values are stored. The instance still counts as
                                            // committed below, so no error prompt follows.
                                            if (EditCompositeGenieInstanceWithParametersDialog(owner, viewModel, commitParameterValuesToInstance))
                                            {
                                                // Track the changes of the parameter values that were modified in this operation.
                                                foreach (var invalidParameter in invalidParameters)
                                                {
                                                    // A migration is recorded for an invalid parameter
                                                    // only when its adapted old value differs, under !=,
                                                    // from its default. Parameters missing from the
                                                    // initial values are skipped.
                                                    if (initialParameterValues.TryGetValue(invalidParameter.Name, out var oldValue))
                                                    {
                                                        var newValue = parametersViewModel.ParameterValues[invalidParameter.Name];
                                                        if (invalidParameter.DefaultValue != invalidParameter.AdaptValue(oldValue))
                                                        {
                                                            // We only need to track when a value was changed from the adaptation process.
                                                            parameterValuesMigrator.AddParameterValueMigration(invalidParameter.Name, initialParameterValues[invalidParameter.Name], newValue);
                                                        }
                                                    }
                                                }

                                                // The user's filter choice carries over to later
                                                // dialogs in this project. The dialog's final values
                                                // are persisted under the old instanceHash.
                                                isFilterValidParameterSelected = parametersViewModel.FilterValidParameters;
                                                updatedCache.InstanceAccessor.AddOrUpdateParameterValueMigrations(instanceHash, parametersViewModel.ParameterValues);
                                            }

                                            // Set whether or not the dialog committed, so this
                                            // instance never reaches the error prompt.
                                            instanceCommittedToCache = true;
                                            break;
                                        case DialogResult.Cancel:
                                            throw new OperationCanceledException();
                                        case DialogResult.No:
                                        default:
                                            // Skip to the next instance without committing the change.
                                            instanceCommittedToCache = true;
                                            break;
                                    }
                                }
                                else
                                {
                                    // The parameter values have been re-adapted and are valid, so we proceed with generating
                                    // a new instance hash. We then check if the instance hash already exist in cache and
                                    // is up-to-date, so we skip it.
                                    var newInstanceHash = updatedCache.InstanceAccessor.GenerateInstanceHash(visualTemplate, initialParameterValues);
                                    // A rebuild happens only when the new hash is missing or its
                                    // stored metadata or alarm flags are stale. An up-to-date
                                    // instance that already exists is reused.
                                    if (!updatedCache.InstanceAccessor.CompositionInstanceExists(newInstanceHash)
                                        || !updatedCache.InstanceAccessor.IsMetadataMatchTo(newInstanceHash, updatedCache.Metadata)
                                        || !updatedCache.InstanceAccessor.IsAlarmFlagMatchTo(newInstanceHash, alarmFlagSizes))
                                    {
                                        if (visualTemplate.TryGetComposition(initialParameterValues, out var compositionInstance))
                                        {
                                            newInstanceHash = updatedCache.InstanceAccessor.AddOrUpdateCompositionInstance(
                                                projectName,
                                                updatedCache.CachedCtmLibraryReference,
                                                compositionInstance,
                                                updatedCache.Metadata,
                                                alarmFlagSizes);

                                            // Re-adaption was performed so we need to save the parameter values for this instance.
                                            updatedCache.InstanceAccessor.AddOrUpdateParameterValueMigrations(instanceHash, compositionInstance.Layout.Parameters);
                                            // The migrated values are stored under the old hash,
                                            // taken from the layout parameters of the rebuilt
                                            // composition.
                                            instanceCommittedToCache = true;
                                        }
                                        else
                                        {
                                            // instanceCommittedToCache stays false, so the error
                                            // prompt shows this message for the instance.
                                            lastCommitError = Resources.ErrorMessage_CompositeLayoutMissing;
                                        }
                                    }
                                    else
                                    {
                                        // Re-adaption was performed so we need to save the parameter values for this instance.
                                        updatedCache.InstanceAccessor.AddOrUpdateParameterValueMigrations(
                                            instanceHash,
                                            visualTemplate.Parameters.Values.AdaptParameterInputs(initialParameterValues));

                                        // There is no change in the hash, so we can assume the change was committed.
                                        instanceCommittedToCache = true;
                                    }

                                    // Example: an instance H1 whose re-adapted values hash to H2
                                    // records the cache id with H1 and H2. If the hash stays H1,
                                    // nothing is recorded.
                                    if (instanceCommittedToCache && instanceHash != newInstanceHash)
                                    {
                                        // Track the changes for later
                                        instanceChangesList.Add(new CtDrawConnectorResponses.CompositionInstanceChange(
                                            updatedCache.Id,
                                            instanceHash,
                                            newInstanceHash));
                                    }
                                }
                            }
                            else
                            {
                                // There is no change, so we do not proceed with the update.
                                instanceCommittedToCache = true;
                            }
                        }
                        catch (CompositionException cex)
                        {
                            // Composition and store errors for one instance are caught here, so
                            // they lead to the skip-or-cancel prompt instead of ending the cache.
                            lastCommitError = cex.Message;
                        }
                        catch (InvalidCacheStoreException newCacheException2)
                        {
                            lastCommitError = newCacheException2.InnerException == null ? newCacheException2.Message : newCacheException2.InnerException.Message;
                        }

                        // Yes skips this instance and goes on; No cancels the run.
                        if (!instanceCommittedToCache)
                        {
                            var message = string.Format(
                                "{0}\n\n{1}\n{2}\n\n{3}",
                                string.Format(Resources.ErrorMessage_InstanceNotUpdated, instanceHash, updatedCache.Name, updatedCache.Id.ToString("B")),
                                Resources.Message_DisplayErrorDetail,
                                lastCommitError,
                                Resources.InstructionMessage_ContinueOperationYesNo_SkipThisInstance);

                            // Shown against the progress window instead of the owner window.
                            var result = UIRequestHelper.ShowMessageBox(
                                Win32WindowHandler.ToWin32Window(progressIndicator.HostWindow),
                                message,
                                Resources.ErrorTitle_CannotUpdateCompositeGenie,
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Error);

                            if (result == DialogResult.No)
                            {
                                throw new OperationCanceledException();
                            }
                        }

                        // An interrupt from the progress window is checked after each instance and
                        // cancels the whole run.
                        if (progressIndicator.IsInterrupted)
                        {
                            throw new OperationCanceledException();
                        }

                        // Example: after the second of three instances the bar shows 66, because
                        // 200 / 3 is floored.
                        progressIndicator.SecondaryProgress.SetProgress(CalculatePercent(j + 1, genieHashes.Count));
                    }
                }
                catch (InvalidCacheStoreException ex)
                {
                    // Store errors that end work on this whole cache, including the rethrown
                    // refresh exception, let the user skip the cache or cancel.
                    var message = string.Format(
                            "{0}\n\n{1}\n{2}\n\n{3}",
                            string.Format(Resources.ErrorMessage_InstancesNotUpdatedForTemplate, updatedCache.Name, updatedCache.Id.ToString("B"), projectName),
                            Resources.Message_DisplayErrorDetail,
                            ex.InnerException == null ? ex.Message : ex.InnerException.Message,
                            string.Format(Resources.InstructionMessage_ContinueOperationYesNo_SkipAllInstancesInCache, projectName));

                    var result = UIRequestHelper.ShowMessageBox(
                        Win32WindowHandler.ToWin32Window(progressIndicator.HostWindow),
                        message,
                        Resources.ErrorTitle_CannotUpdateCompositeGenie,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Error);

                    if (result == DialogResult.No)
                    {
                        throw new OperationCanceledException();
                    }
                }

                // Checked again after each cache, so an interrupt during an error prompt still
                // stops the run.
                if (progressIndicator.IsInterrupted)
                {
                    throw new OperationCanceledException();
                }

                // The secondary bar completes at 100 even when the cache was skipped, and the
                // primary bar advances by cache count: after the third of four caches it shows 75.
                progressIndicator.SecondaryProgress.SetProgress(100);
                progressIndicator.PrimaryProgress.SetProgress(CalculatePercent(k + 1, results.Count));
            }
        }

        /// <summary>
        /// Deletes the orphan pages of one project from the composition caches whose library
        /// reference matches each page's file. Store failures are offered as skip-or-cancel
        /// prompts, and a cancel throws OperationCanceledException.
        /// </summary>
        private static void PackCompositeGenieInstancesInProject(
            IntPtr owner,
            IUpdateProgressHost progressIndicator,
            string projectName,
            IReadOnlyCollection<LibraryPage> orphanGenies,
            out IReadOnlyCollection<CtDrawConnectorResponses.CompositeGenieInstanceInfo> removedInstances)
        {
            // Bound to the out parameter at once, so the early return below yields an empty
            // collection.
            var removedInstanceList = new List<CtDrawConnectorResponses.CompositeGenieInstanceInfo>();
            removedInstances = removedInstanceList;

            List<ICompositionCache> caches;
            try
            {
                // Materialized so that a store failure surfaces inside this try and can be offered
                // as skip-or-cancel.
                caches = CompositionCacheSystem.Instance.GetAllExistingCache(projectName).ToList();
            }
            catch (InvalidCacheStoreException cacheException)
            {
                var message = string.Format(
                    "{0}\n\n{1}\n{2}\n\n{3}",
                    string.Format(Resources.ErrorMessage_CacheUpdateInterruptedInProject, projectName),
                    Resources.Message_DisplayErrorDetail,
                    cacheException.InnerException == null ? cacheException.Message : cacheException.InnerException.Message,
                    string.Format(Resources.InstructionMessage_ContinueOperationYesNo_SkipAllInstancesInProject, projectName));

                var result = UIRequestHelper.ShowMessageBox(
                    Win32WindowHandler.ToWin32Window(owner),
                    message,
                    Resources.ErrorTitle_CannotPackCompositeGenie,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Error);

                if (result == DialogResult.No)
                {
                    throw new OperationCanceledException();
                }

                return;
            }

            var currentCompositeCount = 0;
            foreach (var cache in caches)
            {
                // An orphan page belongs to a cache when its FileName equals the cache's library
                // reference, ignoring case. The page names of all such pages make up the delete
                // list.
                var pageNumbersToDelete = orphanGenies.Where(orphan => orphan.FileName.Equals(cache.CachedCtmLibraryReference, StringComparison.OrdinalIgnoreCase)).Select(o => o.PageName).ToList();
                // Caches without orphan pages are skipped and do not move the progress bar.
                if (pageNumbersToDelete.Count == 0)
                {
                    // No pages from this file to pack so we skip it.
                    continue;
                }

                progressIndicator.PrimaryProgress.SetContext(cache.Name);
                var isPackSuccessful = false;
                var lastError = string.Empty;
                try
                {
                    // All of this cache's orphan pages are deleted in one call for the project.
                    cache.InstanceAccessor.DeleteCompositionInstances(projectName, cache.CachedCtmLibraryReference, pageNumbersToDelete);
                    isPackSuccessful = true;
                }
                catch (InvalidCacheStoreException ex)
                {
                    lastError = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                }

                // Yes skips this cache and goes on with the next one; No cancels the whole run.
                if (!isPackSuccessful)
                {
                    var message = string.Format(
                        "{0}\n\n{1}\n{2}\n\n{3}",
                        string.Format(Resources.ErrorMessage_InstanceNotPacked, cache.Name, cache.Id.ToString("B")),
                        Resources.Message_DisplayErrorDetail,
                        lastError,
                        Resources.InstructionMessage_ContinueOperationYesNo_SkipThisInstance);

                    var result = UIRequestHelper.ShowMessageBox(
                        Win32WindowHandler.ToWin32Window(progressIndicator.HostWindow),
                        message,
                        Resources.ErrorTitle_CannotPackCompositeGenie,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Error);

                    if (result == DialogResult.No)
                    {
                        throw new OperationCanceledException();
                    }
                }

                // An interrupt from the progress window is checked after each cache that had
                // pages.
                if (progressIndicator.IsInterrupted)
                {
                    throw new OperationCanceledException();
                }

                // Progress counts pages, not caches. Example: 4 orphans, with 1 in cache A and 3
                // in cache B, give 25 and then 100.
                currentCompositeCount += pageNumbersToDelete.Count;
                progressIndicator.PrimaryProgress.SetProgress(CalculatePercent(currentCompositeCount, orphanGenies.Count));
            }
        }

        /// <summary>
        /// Shows the parameters dialog in a loop until a commit succeeds, returning true, or the
        /// user leaves without OK, returning false. A commit that yields no composition shows an
        /// error and reopens the dialog.
        /// </summary>
        private static bool EditCompositeGenieInstanceWithParametersDialog(
            IntPtr owner,
            ModifyParametersViewModel viewModel,
            Func<IReadOnlyDictionary<string, object>, bool> commitFunc)
        {
            while (true)
            {
                // A new window is created on every pass, but over the same view model.
                Func<Tuple<bool?, Dictionary<string, object>>> dialogAction = () =>
                {
                    var frm = new ModifyParametersWindow(viewModel);

                    var result = frm.ShowDialog(owner);

                    return Tuple.Create(result, frm.ParameterValues);
                };

                // The window is built and shown on an STA thread through the helper, and this
                // thread receives the tuple once the dialog has closed.
                var response = UIRequestHelper.RunOnSTAThread(dialogAction);
                var userActionResult = response.Item1;
                var parameterValues = response.Item2;

                // Only an explicit true from ShowDialog counts as OK. False and null both end the
                // loop with false.
                if (userActionResult.HasValue && userActionResult.Value)
                {
                    // With no commit function, pressing OK simply ends the loop with false.
                    if (commitFunc == null)
                    {
                        break;
                    }

                    // A commit that throws passes the exception to the caller, which ends the
                    // loop.
                    if (commitFunc(parameterValues))
                    {
                        return true;
                    }

                    // After this error the loop reopens the dialog, so the user can change the
                    // values until they yield a composition or the user cancels.
                    UIRequestHelper.ShowMessageBox(
                        Win32WindowHandler.ToWin32Window(owner),
                        Resources.ErrorMessage_CompositeLayoutMissing,
                        Resources.ErrorTitle_CompositeLayoutMissing,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Converts a count into a percentage rounded down. A total of zero, or a current above the
        /// total, gives 100.
        /// </summary>
        private static int CalculatePercent(int current, int total)
        {
            if (total == 0 || total < current)
            {
                return 100;
            }

            // Example: 2 of 3 gives 66 and 0 of 5 gives 0.
            return (int)Math.Floor((double)current * 100 / total);
        }

        /// <summary>
        /// Returns an empty array when the library info cannot answer, so the hash and staleness
        /// checks then work with no alarm flag sizes.
        /// </summary>
        private static IReadOnlyCollection<Size> GetAlarmFlagSizes(ICtLibraryInfo info)
        {
            var alarmFlagSizesRequest = new AlarmIndicatorFlagSizesRequest();
            if (!info.TryGetAlarmIndicatorFlagSizes(alarmFlagSizesRequest))
            {
                // Inability to request alarm indicator flag sizes indicates no alarm indicator shape
                // Finding no matching entry indicates no detectable alarm indicator flags configured
                return new Size[0];
            }

            // Sizes as reported by the request after a successful call.
            return alarmFlagSizesRequest.FlagSizes;
        }

        #endregion Composite Genie Management
    }
}
