using System;
using System.Collections.Generic;
using Torleren.PelnoVik.InterProcessComms;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Ordered list of the runtime's processes on this computer. Every member forwards to an inner
    /// List, so order, duplicates and null entries follow List rules, and the collection is never
    /// read-only.
    /// </summary>
    public class TorlerenProcessCollection : IList<ITorlerenProcess>
    {
        private List<ITorlerenProcess> torlerenProcesses;

        /// <summary>
        /// Constructor.
        /// </summary>
        public TorlerenProcessCollection()
        {
            torlerenProcesses = new List<ITorlerenProcess>();
        }

        /// <summary>
        /// Start all those processes that are part of currently running runtime and are defined in the local computer.
        /// </summary>
        /// <returns>operation status</returns>
        public StartResult StartAll()
        {
            return StartAllInstances();
        }

        /// <summary>
        /// Start only the client processes and the host processes running an OPC server.
        /// </summary> 
        /// <returns>operation status</returns>
        public StartResult StartOpcAndClient()
        {
            return StartOpcAndClientInstances();
        }

        /// <summary>
        /// Stop all those processes that are part of currently running runtime and are defined in the local computer. 
        /// </summary>
        public void StopAll()
        {
            // Stop is called on every process in list order, with no check of whether it is
            // running or attached. An exception from one Stop ends the loop for the rest.
            foreach (ITorlerenProcess process in torlerenProcesses)
            {
                process.Stop();
            }
        }

        /// <summary>
        /// Find a torleren process based on process id supplied.
        /// </summary>
        /// <param name="processId">process id</param>
        /// <returns>torleren process object if found, else null</returns>
        public ITorlerenProcess FindMatchProcess(int processId)
        {
            // Stays null when nothing matches, so callers must check the result.
            ITorlerenProcess torlerenProcess = null;

            // Find the Torleren Process Name
            String processName = InterOpUtil.GetTorlerenProcessString(processId);
            if (processName != null)
            {
                String[] processSplitString = processName.Split(',');
                // If the component strings fail validation, the fallback by saved id is not tried
                // and the result is null.
                if (TorlerenComponent.IsValidComponentStrings(processSplitString))
                {
                    TorlerenComponent[] components = new TorlerenComponent[processSplitString.Length];
                    int i = 0;
                    foreach (String componentName in processSplitString)
                    {
                        components[i++] = new TorlerenComponent(componentName);
                    }

                    // The first process in list order whose components match wins. Any later
                    // matches are ignored.
                    foreach (ITorlerenProcess process in torlerenProcesses)
                    {
                        if (process.Contains(components))
                        {
                            torlerenProcess = process;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Matching by SavedProcessID covers processes that have no name string for this
                // id.
                foreach (ITorlerenProcess process in torlerenProcesses)
                {
                    if (process.SavedProcessID == processId)
                    {
                        torlerenProcess = process;
                        break;
                    }
                }
            }
            return torlerenProcess;
        }

        #region Private Methods

        private StartResult StartAllInstances()
        {
            return StartInstances(false);
        }

        private StartResult StartOpcAndClientInstances()
        {
            return StartInstances(true);
        }

        /// <summary>
        /// Starts each eligible process that is neither attached nor running, and never stops early
        /// on a failure. Only the last failing result is returned, so with two failures the first
        /// one's status is lost. An empty list returns START_OK.
        /// </summary>
        private StartResult StartInstances(bool startOnlyOpcAndClient)
        {
            StartResult retValue = StartResult.START_OK;
            foreach (ITorlerenProcess torlerenProcess in torlerenProcesses)
            {
                // In OPC-and-client mode, client processes always pass. Any other process passes
                // only if it is a Host with at least one OPC server component.
                if (startOnlyOpcAndClient && torlerenProcess.ProcessType != TorlerenProcessType.Client)
                {
                    bool isOpc = false;
                    foreach (TorlerenComponent component in torlerenProcess.Components)
                    {
                        // The Host check sits inside the loop, so a non-Host process with an OPC
                        // component is still skipped.
                        if (torlerenProcess.ProcessType == TorlerenProcessType.Host &&
                            component.Type == TorlerenComponentEnum.OPCServerName)
                        {
                            isOpc = true;
                            break;
                        }
                    }

                    if (!isOpc)
                        continue;
                }

                // Attached or already running processes are left alone, so calling this twice does
                // not start duplicates.
                if (!torlerenProcess.AttachedProcess && !torlerenProcess.ProcessRunning)
                {
                    StartResult result = torlerenProcess.Start();
                    if (result != StartResult.START_OK)
                        retValue = result;
                }
            }

            return retValue;
        }

        #endregion
        #region IList<TorlerenProcess> Members

        /// <summary>
        /// To get the index of torleren process.
        /// </summary>
        /// <param name="item">torleren process object</param>
        /// <returns>index</returns>
        public int IndexOf(ITorlerenProcess item)
        {
            return torlerenProcesses.IndexOf(item);
        }

        /// <summary>
        /// To insert torleren process object at particular index.
        /// </summary>
        /// <param name="index">index</param>
        /// <param name="item">torleren process object</param>
        public void Insert(int index, ITorlerenProcess item)
        {
            torlerenProcesses.Insert(index, item);
        }

        /// <summary>
        /// To remove the torleren process object.
        /// </summary>
        /// <param name="index">index</param>
        public void RemoveAt(int index)
        {
            torlerenProcesses.RemoveAt(index);
        }

        /// <summary>
        /// Indexer 
        /// </summary>
        /// <param name="index">index</param>
        /// <returns>TorlerenProcess object</returns>
        public ITorlerenProcess this[int index]
        {
            get
            {
                return torlerenProcesses[index];
            }
            set
            {
                torlerenProcesses[index] = value;
            }
        }

        #endregion

        #region ICollection<TorlerenProcess> Members

        /// <summary>
        /// To add citectprocesss object to list.
        /// </summary>
        /// <param name="item">citectprocess object</param>
        public void Add(ITorlerenProcess item)
        {
            torlerenProcesses.Add(item);
        }

        /// <summary>
        /// To clear all items.
        /// </summary>
        public void Clear()
        {
            torlerenProcesses.Clear();
        }

        /// <summary>
        /// To check whether TorlerenProcess object is available or not.
        /// </summary>
        /// <param name="item">citectprocess object</param>
        /// <returns>true, when object exists in the list otherwise false</returns>
        public bool Contains(ITorlerenProcess item)
        {
            return torlerenProcesses.Contains(item);
        }

        /// <summary>
        /// To copy the array.
        /// </summary>
        /// <param name="array">citectprocess object array</param>
        /// <param name="arrayIndex">array index</param>
        public void CopyTo(ITorlerenProcess[] array, int arrayIndex)
        {
            torlerenProcesses.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// To get the total number of list.
        /// </summary>
        public int Count
        {
            get { return torlerenProcesses.Count; }
        }

        /// <summary>
        /// To get whether read only or not.
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// To remove specific citectprocess object.
        /// </summary>
        /// <param name="item">citectprocess object</param>
        /// <returns>true, when specific object has been removed otherwise false</returns>
        public bool Remove(ITorlerenProcess item)
        {
            return torlerenProcesses.Remove(item);
        }

        #endregion

        #region IEnumerable<TorlerenProcess> Members

        /// <summary>
        /// Iterates the inner list directly, so changing the collection during enumeration throws,
        /// as List does.
        /// </summary>
        public IEnumerator<ITorlerenProcess> GetEnumerator()
        {
            foreach (ITorlerenProcess process in torlerenProcesses)
            {
                yield return process;
            }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            foreach (ITorlerenProcess process in torlerenProcesses)
            {
                yield return process;
            }
        }

        #endregion
    }
}
