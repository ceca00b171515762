/*
 * Runs asynchronous HTTP actions without letting their exceptions escape. It returns a result that
 * carries the value, the caught exception and, for HttpResponseException, the response status
 * code. The value-checking variant turns an unexpected return value into a failure with a chosen
 * status code.
 */
namespace JaldeMex.ValraRio.Controls;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Web.Http;

using JaldeMex.ValraRio.Services;

using Torleren.Platform.Logging;

public static class HttpRequestHelper
{
    public class HttpRequestResult<T> : HttpRequestResult
    {
        public HttpRequestResult(T returnValue = default)
        {
            this.ReturnValue = returnValue;
        }

        /// <summary>
        /// Copies the status and exception of an earlier result while taking a new value, which may
        /// be of another type.
        /// </summary>
        public HttpRequestResult(HttpRequestResult existingResult, T returnValue = default)
            : this(returnValue)
        {
            this.ResponseCode = existingResult.ResponseCode;
            this.Exception = existingResult.Exception;
        }

        public T ReturnValue { get; set; }
    }

    public class HttpRequestResult
    {
        public HttpStatusCode ResponseCode { get; set; }

        public Exception Exception { get; set; }

        /// <summary>
        /// Success depends only on whether an exception was captured, not on ResponseCode.
        /// </summary>
        public bool Success => this.Exception == null;
    }

    // For use with HTTP requests which we expect to return results which we want to verify (just refreshing a login session, for example)
    public static async Task<HttpRequestResult<T>> TryHttpRequestAsyncAndExpectValue<T>(Func<Task<T>> httpAction, T expectedValue, HttpStatusCode exceptionCode = HttpStatusCode.Forbidden)
    {
        HttpRequestResult<T> result = await TryHttpRequestAsync(async () =>
        {
            T actualValue = await httpAction();

            // A mismatch under the default comparer throws inside the wrapped action, so the
            // caller gets Success false, ResponseCode set to exceptionCode (403 by default) and a
            // default ReturnValue.
            if (!EqualityComparer<T>.Default.Equals(actualValue, expectedValue))
            {
                throw new HttpResponseException(exceptionCode);
            }

            return actualValue;
        });

        return result;
    }

    // For use with HTTP requests which return a value
    public static async Task<HttpRequestResult<TResult>> TryHttpRequestAsync<TResult>(Func<Task<TResult>> httpAction)
    {
        HttpRequestResult<TResult> result = new HttpRequestResult<TResult>();
        try
        {
            result.ReturnValue = await httpAction();

            return result;
        }
        catch (Exception e)
        {
            Logger.Write($"TryHttpRequestAsync(), {nameof(httpAction)}={httpAction.Method}, exception={e}", 0, System.Diagnostics.TraceEventType.Error, GenericConstants.DeploymentLoggingCategory);
            HttpResponseException httpResponseException = e as HttpResponseException;
            if (httpResponseException != null)
            {
                // Only HttpResponseException supplies a status code; for other exceptions
                // ResponseCode keeps its default value and ReturnValue stays default.
                result.ResponseCode = httpResponseException.Response.StatusCode;
                Logger.Write("HttpResponseException Response: " + e.GetDisplayMessage(), 0, System.Diagnostics.TraceEventType.Error, GenericConstants.DeploymentLoggingCategory);
            }

            result.Exception = e;
            return result;
        }
    }
}
