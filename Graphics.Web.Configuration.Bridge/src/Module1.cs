/*
 * Converts null-terminated byte strings from native callers into managed strings, then either runs
 * one WebConfiguration operation or writes an error log entry. Each configuration call builds its
 * own WebConfiguration and disposes of it in a finally block, even when the operation throws.
 */
using System;
using System.Diagnostics;
using Torleren.Platform.Logging;
using Graphics.Web.Configuration;

internal static class Module1
{
        internal static unsafe void UpdateAIGCoreWebFilesWithProjectName(sbyte* path, sbyte* projectName)
        {
            WebConfiguration webConfiguration = null;
            try
            {
                webConfiguration = new WebConfiguration(new string(path), new string(projectName));
                webConfiguration.UpdateAppConfigFiles();
            }
            finally
            {
                // If the constructor throws, the variable stays null, so this check skips Dispose
                // on an object that was never built.
                IDisposable disposable = webConfiguration;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }
        internal static unsafe void GenerateAIGCoreWebFiles(sbyte* path, sbyte* projectName)
        {
            WebConfiguration webConfiguration = null;
            try
            {
                webConfiguration = new WebConfiguration(new string(path), new string(projectName));
                webConfiguration.CreateCoreWebFiles();
            }
            finally
            {
                IDisposable disposable = webConfiguration;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }
        internal static unsafe void LogError(sbyte* message, sbyte* category)
        {
            // Only the message and category come from the caller; the other two arguments are
            // fixed.
            Logger.Write(new string(message), 0, TraceEventType.Error, new string(category));
        }
}
