/*
 * Splits a historic alarm filter into two pieces: a historic row filter, and
 * configuration-dependent parts that are resolved in advance into lists of alarm record numbers,
 * which the row filter refers to through $n$ substitution tokens.
 * SplitToHistoricFilterAndObjectIds runs an iterative task that first calls Split. Split copies
 * the filter and, through SplitRowFilters and IsConfiguredAlarmField, rewrites the copy's row
 * filter with tokens and builds one record-number query per token. Each query is then run through
 * a data access from the connector, and the results are capped by the shared MaximumAlarmObjectIds
 * setting. Parts over the cap are folded back into the row filter, and on failure the caller gets
 * an unsplit copy of the original filter with no id lists.
 */
namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using Torleren.Platform.Tasks;
    using JaldeMex.AlmCommon;
    using JaldeMex.Alarm.Server.Model.Interfaces;

    /// <summary>
    /// Add-on methods for the <see cref="IAlarmFilter"/> related to the connector implementation.
    /// </summary>
    internal static class AlarmFilterExtensions
    {
        /// <summary>
        /// Static, so one value is shared by every caller in the process. A value of zero or less
        /// turns splitting off in Split. A positive value caps the total number of record ids kept
        /// across all configuration parts of one split.
        /// </summary>
        public static int MaximumAlarmObjectIds
        {
            get;
            set;
        }

        /// <summary>
        /// Only filters of these types are considered for splitting.
        /// </summary>
        private static readonly FilterType[] HistoricFilterTypes = new[] { FilterType.Historic, FilterType.Shelvings, FilterType.PendingShelvings, FilterType.ExpiredShelvings };

        public static bool IsHistoric(this IAlarmFilter filter)
        {
            return HistoricFilterTypes.Contains(filter.Type);
        }

        /// <summary>
        /// The task's Prop1 is the filter to run, either split or an unsplit copy. Prop2 holds one
        /// read-only list of record numbers per $n$ token in Prop1's row filter, in token order, or
        /// null when nothing was split.
        /// </summary>
        public static ITask<IAlarmFilter, IReadOnlyCollection<IReadOnlyCollection<int>>> SplitToHistoricFilterAndObjectIds(this IAlarmFilter filter, ITaskQueue taskQueue, IServerConnector connector)
        {
            return new IterativeTask<IAlarmFilter, IReadOnlyCollection<IReadOnlyCollection<int>>>(taskQueue, t => SplitToHistoricFilterAndObjectIdsTasks(t, filter, connector));
        }

        private static IEnumerator<ITask> SplitToHistoricFilterAndObjectIdsTasks(IterativeTask<IAlarmFilter, IReadOnlyCollection<IReadOnlyCollection<int>>> parentTask, IAlarmFilter filter, IServerConnector connector)
        {
            // Both results start null, so an early exit such as a null connector or a cancellation
            // leaves no stale values.
            parentTask.Prop1 = null;
            parentTask.Prop2 = null;
            if (connector == null)
            {
                yield break;
            }

            // the source task returns a historic filter only in parameter one, plus all retrieved object ids of
            // the configuration backed filters in parameter 2
            var startExecTime = DateTime.Now;
            var countLogging = "<n/a>";
            var filterLogging = new StringBuilder();
            var taskQueue = parentTask.TaskQueue;
            var splitTask = Split(filter, taskQueue, connector.ClusterName);
            // Split finishes only after its internal copy task. Its Prop1 is the copied filter,
            // and its Prop2 is the per-token record-number queries, or null when no split was
            // made.
            yield return splitTask; // split the original filter into configuration backed row filter parts
            // Cancellation is checked after every awaited step and ends the iteration with the
            // results left null.
            if (parentTask.IsCanceled)
            {
                yield break;
            }

            // Set when any part cannot be resolved; it makes the method fall back to a fresh copy
            // of the original filter.
            bool failed = false;
            if (splitTask.Prop2 != null)
            {
                // Materialised once because Split hands back a deferred projection, and each
                // enumeration would build new filter objects; the index j below must also line up
                // with listOfIds.
                var idsFilters = splitTask.Prop2.ToList();
                var listOfIds = new List<IReadOnlyCollection<int>>();
                foreach (IAlarmFilter idsFilter in idsFilters)
                {
                    // Parts are resolved one after another, so listOfIds[k] always belongs to
                    // token $k$.
                    var createTask = connector.CreateDataAccess(idsFilter);
                    yield return createTask;
                    if (parentTask.IsCanceled)
                    {
                        yield break;
                    }

                    IDataAccess dataAccess = createTask.Prop1;
                    if (dataAccess != null)
                    {
                        var getIdsTask = dataAccess.GetData(taskQueue);
                        yield return getIdsTask;
                        // Queued for release right after the fetch and before the cancellation
                        // check, so an early exit does not skip it.
                        dataAccess.Release().Enqueue(); // in any case release the created data access
                        if (parentTask.IsCanceled)
                        {
                            yield break;
                        }

                        var alarmRows = getIdsTask.Prop1;
                        if (alarmRows != null)
                        {
                            // Only the RecNo of each returned row is kept.
                            listOfIds.Add(alarmRows.Select(row => row.RecNo).ToList().AsReadOnly());
                        }
                        else
                        {
                            // A null result stops the loop; listOfIds then has fewer entries than
                            // idsFilters and is used only for logging.
                            failed = true;
                            break;
                        }
                    }
                    else
                    {
                        failed = true;
                        break;
                    }
                }

                // Per-part counts for the log, e.g. "[100, 500, 50]"; the list is partial if the
                // loop stopped early.
                countLogging = "[" + string.Join(", ", listOfIds.Select(ids => ids.Count)) + "]";
                if (!failed)
                {
                    var revisedListofIds = new List<IReadOnlyCollection<int>>();
                    var revisedFilter = new StringBuilder(splitTask.Prop1.RowFiltersAsString);
                    int totalIds = 0;
                    int discarded = 0;
                    int j = 0;
                    int filterIndex = 0;
                    // Keeps parts in order while their running total stays within
                    // MaximumAlarmObjectIds. A part that would exceed the cap has its token
                    // replaced by its own filter text, and later tokens are renumbered down so the
                    // kept tokens match revisedListofIds. Example with counts 100, 500, 50 and a
                    // maximum of 200: part 0 is kept (total 100); part 1 is unsplit because 600 >
                    // 200; part 2 is kept (total 150) and $2$ becomes $1$. Renaming to a lower
                    // index cannot clash, because that token was already replaced on an earlier
                    // pass.
                    while (j < idsFilters.Count)
                    {
                        var filterToBeDiscarded = idsFilters[j].RowFiltersAsString;
                        int subTotalIds = listOfIds[j].Count;
                        filterLogging.Append($"\n[{j}], Ids = {subTotalIds}");
                        if (totalIds + subTotalIds > MaximumAlarmObjectIds)
                        {
                            filterLogging.Append($" (discarded total > max: {MaximumAlarmObjectIds})");
                            revisedFilter.Replace($"${j}$", filterToBeDiscarded); // unsplit that part
                            discarded++;
                            // Cancels the increment at the end of the loop, so filterIndex stays
                            // equal to the number of parts kept so far.
                            filterIndex--;
                        }
                        else
                        {
                            revisedListofIds.Add(listOfIds[j]);
                            totalIds += subTotalIds;
                            if (filterIndex != j)
                            {
                                revisedFilter.Replace($"${j}$", $"${filterIndex}$");
                            }
                        }

                        filterLogging.Append(": " + filterToBeDiscarded);
                        j++;
                        filterIndex++;
                    }

                    // If every part went over the cap, or there were no parts, nothing is split
                    // and the case counts as a failure.
                    if (discarded == listOfIds.Count)
                    {
                        failed = true; // no filters left
                    }
                    else if (discarded > 0)
                    {
                        // Writes the revised row filter back to the split filter, passing empty
                        // area and category filters as Split does; the kept id lists then replace
                        // the full list.
                        var fileModifiedEventArgs = FilterModifiedEventArgs.CreateBuilder(splitTask.Prop1).RowFiltersCheckDefault(revisedFilter.ToString()).AreaFilterCheckDefault(string.Empty).CategoryFilterCheckDefault(string.Empty).Args;
                        var updatefilterTask = splitTask.Prop1.UpdateProperties(fileModifiedEventArgs);
                        yield return updatefilterTask;   // update the row filter
                        listOfIds = revisedListofIds;
                    }
                }

                if (!failed)
                {
                    parentTask.Prop2 = listOfIds.AsReadOnly();
                }
            }

            // A fresh copy is used on failure because the split copy's row filter may already hold
            // tokens that no id list backs.
            if (failed)
            {
                var copyTask = filter.Copy(taskQueue);
                yield return copyTask;
                parentTask.Prop1 = copyTask.Prop1;
            }
            else
            {
                parentTask.Prop1 = splitTask.Prop1;
            }
            
            // Logs the elapsed time, the per-part counts, and each part's outcome followed by the
            // final parsed row filter.
            LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Information, "AlarmServerComms"),
            LoggingHelper.FormattedMethodName("AlarmFilter.SplitHistoricFilterAndObjectIds"),
            FormatHelper.Create(" this={0:X8} took {1} ms to retrieve {2} alarm Ids for {3} filter criteria: {4}.", filter.GetHashCode(), (DateTime.Now - startExecTime).TotalMilliseconds, countLogging, filter.Type, (filterLogging.Length > 0) || !string.IsNullOrEmpty(parentTask.Prop1.ParsedRowFilter) ?$"{filterLogging}\n'{parentTask.Prop1.ParsedRowFilter}'" : "<null>"));
        }

        /// <summary>
        /// The outer task is completed manually from the copy's completion callback, so it finishes
        /// only after both the copy and the split attempt are done.
        /// </summary>
        private static ITask<IAlarmFilter, IEnumerable<IAlarmFilter>> Split(this IAlarmFilter filter, ITaskQueue taskQueue, string currentCluster)
        {
            return new Task<IAlarmFilter, IEnumerable<IAlarmFilter>>(taskQueue, parentTask =>
            {
                parentTask.CompleteManually = true;
                var copyTask = filter.Copy(taskQueue);
                copyTask.Completed.Register(taskQueue, _ =>
                {
                    IAlarmFilter filterCopy = copyTask.Prop1;
                    parentTask.Prop1 = filterCopy; // store the filter and program the next task to return the results of splitting filters
                    parentTask.Prop2 = null;
                    string historicFilter;
                    IEnumerable<string> configFilters;
                    // Splitting needs a positive MaximumAlarmObjectIds, a historic filter type and
                    // a successful SplitRowFilters; otherwise Prop1 is the plain copy and Prop2
                    // stays null.
                    if ((MaximumAlarmObjectIds > 0) && filterCopy.IsHistoric() && SplitRowFilters(filterCopy, currentCluster, out historicFilter, out configFilters))
                    {
                        var fileModifiedEventArgs = FilterModifiedEventArgs.CreateBuilder(filterCopy).RowFiltersCheckDefault(historicFilter).AreaFilterCheckDefault(string.Empty).CategoryFilterCheckDefault(string.Empty).Args;
                        var updatefilter = filterCopy.UpdateProperties(fileModifiedEventArgs);
                        // Run synchronously inside the callback, so the copy's row filter already
                        // holds the tokens when the outer task completes.
                        updatefilter.Execute();
                        // Prop2 is set only when the update succeeded and at least one part
                        // exists. Each part becomes an unparsed filter over the same clusters that
                        // selects RECNO, and the projection runs only when the caller enumerates
                        // it.
                        if ((updatefilter.Prop1 == AlarmError.None) && configFilters.Any())
                        {
                            parentTask.Prop2 = configFilters.Select(configFilter =>
                                new AlarmFilter(taskQueue, FilterType.Unparsed, configFilter, "RECNO",   // retrieve row ids
                                        null, filterCopy.ClusterNamesAsString));
                        }
                    }

                    // Reached on every path through the callback, so the outer task always
                    // completes.
                    parentTask.Complete();
                }, true);
                copyTask.Enqueue();
            });
        }

        /// <summary>
        ///     Determines whether the row filters be split into a historic filter part and another part based on static configuration. If so
        ///     the parameter <paramref name="configFilters"/> will return the configuration depended filter rows (Rows are connected via CR)
        ///     and the parameter <paramref name="historicFilter"/> will return the combined filters. They both can contain substitution tokens
        ///     (<seealso cref="DataAccessQueryBuilder.SubstitutionGetRegex"/>) where they get applied to the area, category and condition filters.
        /// </summary>
        /// <param name="filter">The filter</param>
        /// <param name="currentCluster">The current cluster</param>
        /// <param name="historicFilter">The historic filter part</param>
        /// <param name="configFilters">The configuration depended part</param>
        /// <returns>True if the split was successful</returns>
        private static bool SplitRowFilters(IAlarmFilter filter, string currentCluster, out string historicFilter, out IEnumerable<string> configFilters)
        {
            // For an AlarmFilter, the row, category and area filters are merged into one
            // expression; any other implementation contributes only its row filters.
            var filterRows = (filter is AlarmFilter)
                ? ModelFilterParserHelper.PrepareFilters(AlarmFilter.GetFilterAsString(filter.RowFiltersAsString, filter.CategoryFilterAsString, filter.AreaFilterAsString),
                                                         DataAccessFilterEngineHelper.AlarmFieldToName(AlarmFilter.DefaultFilterParser.DefaultFieldName),
                                                         FilterParserDefs.Separator)
                : filter.RowFiltersAsString;

            historicFilter = filterRows;
            configFilters = null;
            if (string.IsNullOrEmpty(filterRows))
            {
                return false;
            }

            // Without the parser's legacy regex the expression cannot be tokenised, so no split is
            // attempted.
            var regEx = (AlarmFilter.DefaultFilterParser as IFilterRegex)?.LegacyFilterRegex;
            if (regEx == null)
            {
                return false;
            }

            // In the postfix list, each leaf statement takes three tokens (field, operator,
            // operand), followed by AND, OR and NOT operator tokens.
            var postFix = ModelFilterParserHelper.InfixToPostfix(filterRows, regEx);
            if ((postFix == null) || (postFix.Count <= 0))
            {
                return false;
            }

            var configFilterList = new List<string>();
            configFilters = configFilterList;            // provide access to the same list
            // When Optimise returns zero or less, the split succeeds with an empty historic filter
            // and an empty configFilters list. Split then writes that empty row filter to the copy
            // and leaves Prop2 null.
            int ret = ConnectionFilterParserHelper.Optimise(postFix, currentCluster);
            if (ret <= 0)
            {
                historicFilter = string.Empty;
                return true;
            }

            // combineCurrent is true while the latest operands are configuration-dependent
            // statements still being merged on configStack. filterStack holds historic statements
            // and tokens. operatorStack runs alongside both stacks and records the operator that
            // built each operand, empty for a leaf, which decides whether that operand gets
            // parentheses.
            bool combineCurrent = false;
            var configStack = new Stack<string>();
            var filterStack = new Stack<string>();      // might contain field descriptors or filter statements
            var operatorStack = new Stack<string>();    // operator for processing the stack, we assume at any time there will be only on operator
            // Example with c1 configuration-dependent and h1 historic: in the postfix c1 h1 AND,
            // c1 goes onto configStack. h1 then flushes c1 as $0$ onto filterStack, with
            // configFilterList[0] = c1, before h1 is pushed. AND then yields "($0$) AND (h1)" as
            // the historic filter.
            for (int i = 0; i < postFix.Count; i++)
            {
                var token = postFix[i].ToUpperInvariant();
                switch (token)
                {
                case "AND":
                {
                    // GetAndOrStack picks the stack to combine on and may first turn one pending
                    // config operand into a token.
                    var pop = GetAndOrStack(ref combineCurrent, filterStack, configStack, configFilterList);
                    string o2 = pop.Pop();
                    string o1 = pop.Pop();
                    string op2 = operatorStack.Pop();
                    string op1 = operatorStack.Pop();
                    // A leaf, or an operand built by a different operator, is parenthesised; an
                    // operand from a nested AND chain is not, since AND is associative.
                    if (op1 != "AND")
                    {
                        o1 = "(" + o1 + ")";
                    }
                    if (op2 != "AND")
                    {
                        o2 = "(" + o2 + ")";
                    }

                    pop.Push(o1 + " AND " + o2);
                    operatorStack.Push("AND");
                }
                break;

                case "OR":
                {
                    var pop = GetAndOrStack(ref combineCurrent, filterStack, configStack, configFilterList);
                    string o2 = pop.Pop();
                    string o1 = pop.Pop();
                    string op2 = operatorStack.Pop();
                    string op1 = operatorStack.Pop();
                    if (op1 != "OR")
                    {
                        o1 = "(" + o1 + ")";
                    }

                    if (op2 != "OR")
                    {
                        o2 = "(" + o2 + ")";
                    }

                    pop.Push(o1 + " OR " + o2);
                    operatorStack.Push("OR");
                }
                break;

                case "NOT":
                {
                    // NOT works on whichever stack is active, always wraps its operand, and leaves
                    // it on the same side.
                    var pop = combineCurrent ? configStack : filterStack;
                    string o1 = pop.Pop();
                    string op1 = operatorStack.Pop();
                    pop.Push("NOT (" + o1 + ")");
                    operatorStack.Push("NOT");
                }
                break;

                // combine other statements later on and push them onto the filter stack
                case "TRUE":
                case "FALSE":
                    (combineCurrent ? configStack : filterStack).Push(postFix[i]);
                    operatorStack.Push(string.Empty);
                    break;

                default:
                    string f = postFix[i];
                    // A leaf statement consumes the next two tokens, so i moves past them.
                    string op = postFix[++i];
                    string operand = postFix[++i];
                    operatorStack.Push(string.Empty);
                    // Only configuration-dependent fields whose operand is not the null literal go
                    // onto configStack; null comparisons stay in the historic filter.
                    if (IsConfiguredAlarmField(filter, token) && string.Compare(operand, FilterParserDefs.NullString, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        // combine config statements now
                        configStack.Push(f + op + operand);
                        if (!combineCurrent)
                        {
                            combineCurrent = true;
                        }

                        break;
                    }

                    if (combineCurrent)
                    {
                        // combine historice statements now
                        var buffer = new Stack<string>();
                        // Reversed through buffer so tokens are numbered in the order the
                        // statements were pushed; each pending statement becomes its own token,
                        // uncombined.
                        while (configStack.Count > 0)
                        {
                            buffer.Push(configStack.Pop());
                        }

                        while (buffer.Count > 0)
                        {
                            filterStack.Push(string.Format("${0}$", configFilterList.Count));
                            configFilterList.Add(buffer.Pop());
                        }

                        combineCurrent = false;
                    }

                    filterStack.Push(f + op + operand);
                    break;
                }
            }

            // The expression reduced cleanly only if exactly one operand is left, on exactly one
            // of the two stacks; anything else is logged and the split is refused.
            if ((configStack.Count > 1) || ((filterStack.Count > 1) || ((configStack.Count > 0) && (filterStack.Count > 0)) || (configStack.Count == 0 && filterStack.Count == 0)))
            {
                // valid filters only if all config dep. statements could be combined (=one entry on the stack)
                // and one remaining statement on the filter stack
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerComms"),
                    LoggingHelper.FormattedMethodName("AlarmFilter.SplitRowFilters"),
                    FormatHelper.Create(" Cannot split row filters '{0}', unconverted historic filters: {1}, configuration filters: {2}.",
                        filterRows, filterStack.Count, configStack.Count));
                configFilters = null;
                return false;
            }

            // When the remaining operand is configuration-dependent, it becomes the last token,
            // and that token alone is the historic filter.
            if (configStack.Count > 0)
            {
                // add what is left (row filter statements depending on configuration only)
                filterStack.Push(string.Format("${0}$", configFilterList.Count));
                configFilterList.Add(configStack.Pop());
            }

            historicFilter = filterStack.Pop();
            return true;
        }

        /// <summary>
        /// Called for AND and OR. With two or more pending config operands, combining continues on
        /// configStack. With a single one, the other operand is on histStack, so the config operand
        /// is emitted as the next token, combining switches back, and the caller pops both operands
        /// from histStack.
        /// </summary>
        private static Stack<string> GetAndOrStack(ref bool isLastConfigField, Stack<string> histStack, Stack<string> configStack, IList<string> configFilterList)
        {
            if (!isLastConfigField)
            {
                return histStack; // combine historic statements
            }

            if (configStack.Count > 1)
            {
                return configStack; // keep combining configuration depended filters
            }

            // insert substitution
            histStack.Push(string.Format("${0}$", configFilterList.Count));
            configFilterList.Add(configStack.Pop());
            isLastConfigField = false;
            return histStack;
        }

        /// <summary>
        /// Identifies if a filter is a configuration depended one
        /// </summary>
        /// <param name="filter">The filter</param>
        /// <param name="clientField">The alarm client field name</param>
        /// <returns>True if the filter is using a configuration based field</returns>
        private static bool IsConfiguredAlarmField(IAlarmFilter filter, string clientField)
        {
            // Maps the client field name to a descriptor, then to the alarm server column for the
            // filter's primary table. The field counts as configuration-dependent when that
            // column's name starts with one of the three prefixes below, compared
            // case-insensitively. A field not found in either dictionary gives false.
            IFieldDescriptor descriptor;
            if (AlarmFilter.TranslationDictionary.TryGetValue(clientField, out descriptor))
            {
                IDataPath alarmFromField;
                var translationDictionary = DataAccessQueryBuilder.GetTranslateFields(filter);    // Retrieves the alarm server table translation dictionary for primary table (R/T/H/A)
                if (translationDictionary.TryGetValue(descriptor.Name, out alarmFromField))
                {
                    // is CI... is the filter's from field a name than changes with configuration, then this filter depends on configuration
                    return alarmFromField.Name.StartsWith("CIAlarmObject", StringComparison.InvariantCultureIgnoreCase) ||          // priority, condequip
                           alarmFromField.Name.StartsWith("CIAnalogAlarm", StringComparison.InvariantCultureIgnoreCase) ||          // priority
                           alarmFromField.Name.StartsWith("CIMultiStateDigAlarm", StringComparison.InvariantCultureIgnoreCase);     // priority
                }
            }

            return false;
        }
    }
}
