/*
 * Tests the exports that bridge the CSA value API to PSI tag values, covering status codes,
 * per-element conversion, formatting into fixed buffers, constant subscriptions and the
 * handle-based value cache. Out parameters are pointers to locals, and failures come back as short
 * error codes through them or as the return value.
 */
extern alias CsaToPsi;
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Torleren.Platform.PSI;
using Torleren.Platform.Tasks;
using Xunit;
using CsaExports = CsaToPsi::CsaExports;
using CSAValueType = CsaToPsi::CsaApi.CSAValueType;

namespace MixedMode.Tests
{
    public unsafe class CsaToPsiTests
    {
        /// <summary>
        /// Reads a zero-terminated ASCII result. For the bytes '2','.','7','5',0, IndexOf finds the
        /// terminator at 4 and the result is "2.75". The buffer must contain a zero, because
        /// IndexOf returning -1 makes GetString throw.
        /// </summary>
        private static string Text(sbyte[] buffer)
        {
            int end = Array.IndexOf(buffer, (sbyte)0);
            return Encoding.ASCII.GetString((byte[])(Array)buffer, 0, end);
        }

        [Fact]
        public void OperationStatusesMapToTheirErrorCodes()
        {
            Assert.Equal(0, CsaExports.ToErrorCode(OperationStatus.Success));
            Assert.Equal(272, CsaExports.ToErrorCode(OperationStatus.DisconnectedError));
            Assert.Equal(22, CsaExports.ToErrorCode(OperationStatus.InvalidClusterError));
            Assert.Equal(256, CsaExports.ToErrorCode((OperationStatus)99));
        }

        [Fact]
        public void TagValuesConvertAndFormatByIndexAndQuality()
        {
            var now = new Timestamp(DateTime.UtcNow);
            var array = new TagValue(PSIValue.Create(new[] { 1.5, 2.75 }), Quality.GoodGeneral, now);
            short error = -1;
            // Element 1 is 2.75 and comes back as the int 3, so the conversion rounds. Index 2 is
            // past the two-element array and gives 0 with the InvalidIndex code.
            Assert.Equal(3, CsaExports.GetTagValueAsInt(array, 1, &error));
            Assert.Equal(0, error);
            Assert.Equal(0d, CsaExports.GetTagValueAsDouble(array, 2, &error));
            Assert.Equal(CsaExports.ToErrorCode(OperationStatus.InvalidIndex), error);
            Assert.Equal(CSAValueType.Double, CsaExports.GetCsaValueType(array));

            var disconnected = new TagValue(PSIValue.Create(5u), Quality.BadNotConnected, now);
            // A bad quality still returns the value 5, but it sets error to 272, the same code
            // that DisconnectedError maps to.
            Assert.Equal(5u, CsaExports.GetTagValueAsUInt(disconnected, 0, &error));
            Assert.Equal(272, error);

            var buffer = new sbyte[8];
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // German culture uses a decimal comma, which tells the two format modes apart. The
                // finally block restores the thread culture for later tests.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                fixed (sbyte* p = buffer)
                {
                    // Mode 0 writes the double as "2.75" whatever the culture, and mode 1 writes
                    // it as "2,75". A true bool is written as "1".
                    CsaExports.WriteValueAsString(array.Value, 1, p, buffer.Length, 0);
                    Assert.Equal("2.75", Text(buffer));
                    CsaExports.WriteValueAsString(array.Value, 1, p, buffer.Length, 1);
                    Assert.Equal("2,75", Text(buffer));
                    CsaExports.WriteValueAsString(PSIValue.Create(true), 0, p, buffer.Length, 1);
                    Assert.Equal("1", Text(buffer));
                    // Ten characters written into 8 bytes keep the first 7 plus the terminator.
                    CsaExports.WriteValueAsString(PSIValue.Create("abcdefghij"), 0, p, buffer.Length, 1);
                    Assert.Equal("abcdefg", Text(buffer));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ATextSubscriptionReadAsANumberGivesTheValueErrorAndZero()
        {
            CsaExports.CreateCsaToPsi(TaskManager.Default.CreateQueue("CSA"), TaskManager.Default, DelayedEnqueueManager.Default, null, 0);
            short error = -1;
            int hSubs;
            fixed (byte* text = Encoding.ASCII.GetBytes("Open\0"))
                hSubs = CsaExports.CSASubscribeConstant((sbyte*)text, &error);
            // The constant text "Open" is not a number, so reading it as a double gives 0 with the
            // ValueError code.
            Assert.Equal(0d, CsaExports.CSASubscriptionGetValueAsDouble(hSubs, 0, &error));
            Assert.Equal(CsaExports.ToErrorCode(OperationStatus.ValueError), error);

            error = -1;
            fixed (byte* negative = Encoding.ASCII.GetBytes("-5\0"))
                hSubs = CsaExports.CSASubscribeConstant((sbyte*)negative, &error);
            Assert.Equal(-5, CsaExports.CSASubscriptionGetValueAsInt(hSubs, 0, &error));
            // "-5" reads as the int -5, but as an unsigned long it gives 0 with ValueError.
            Assert.Equal(0u, CsaExports.CSASubscriptionGetValueAsULong(hSubs, 0, &error));
            Assert.Equal(CsaExports.ToErrorCode(OperationStatus.ValueError), error);
        }

        [Fact]
        public void TheValueCacheSetsAndReadsValuesByHandle()
        {
            short error = -1;
            int hVal = CsaExports.CSAValueCreate(&error);
            Assert.Equal(0, error);
            double[] doubles = { 1, 2, 3 };
            fixed (double* p = doubles)
                Assert.Equal(0, CsaExports.CSAValueSetAsDoubleArray(hVal, 3, p));
            Assert.Equal(0, CsaExports.CSAValueSetAsInt(hVal, 1, 7));
            Assert.Equal(CsaExports.ToErrorCode(OperationStatus.InvalidIndex), CsaExports.CSAValueSetAsInt(hVal, 3, 7));

            var buffer = new sbyte[16];
            CSAValueType type;
            fixed (sbyte* p = buffer)
                Assert.Equal(0, CsaExports.CSAValueGetAsByteString(hVal, 1, &type, p, buffer.Length, 0));
            Assert.Equal("7", Text(buffer));
            // The element keeps the array's Double type after the int write, and a newly created
            // value reports GoodGeneral quality.
            Assert.Equal(CSAValueType.Double, type);
            ulong quality;
            Assert.Equal(0, CsaExports.CSAValueGetQuality(hVal, 0, &quality));
            Assert.Equal((ulong)Quality.GoodGeneral, quality);

            Assert.Equal(0, CsaExports.CSAValueFree(hVal));
            // Once the handle is freed, reading through it gives 0 and a nonzero error.
            Assert.Equal(0, CsaExports.CSAValueGetAsInt(hVal, 0, &error));
            Assert.NotEqual(0, error);
        }
    }
}
