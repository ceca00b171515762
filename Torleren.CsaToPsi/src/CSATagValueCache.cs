/*
 * Keeps tag values that the native side creates, fills and reads through integer handles, all
 * under one lock on the dictionary. AllocValue takes the next number from a counter starting at 1
 * and stores an empty, bad-quality value under it. Setters replace the stored TagValue with a new
 * one of good quality stamped with the current UTC time. Getters look the handle up and pass the
 * value to CsaExports for conversion, so an unknown handle gives the value-error code instead of
 * throwing. FreeValue drops a handle, and the counter is never decremented.
 */
using System;
using System.Collections.Generic;

using Torleren.Platform.PSI;

using CsaApi;

/// <summary>
/// The value objects the native side creates by handle (CSAValueCreate): each holds a tag value that is set and read
/// as text, numbers or arrays.
/// </summary>
internal sealed unsafe class CSATagValueCache
{
	/// <summary>
	/// Handle to current value. Each set replaces the entry with a new TagValue rather than
	/// changing the old one, so a TagValue a caller got earlier stays as it was.
	/// </summary>
	private readonly Dictionary<int, TagValue> values = new Dictionary<int, TagValue>();
	private int lastHandle;

	/// <summary>
	/// Error code for an unknown handle; this class reports it with the value-error status.
	/// </summary>
	private static short ErrorBadHandle => CsaExports.ToErrorCode(OperationStatus.ValueError);

	internal int AllocValue(short* error)
	{
		lock (values)
		{
			int handle = ++lastHandle;
			values.Add(handle, new TagValue(null, Quality.BadGeneral, Timestamp.Zero));
			if (error != null)
				*error = 0;
			return handle;
		}
	}

	internal short FreeValue(int hVal)
	{
		lock (values)
			return values.Remove(hVal) ? (short)0 : ErrorBadHandle;
	}

	internal bool TryGetValue(int hVal, out TagValue value)
	{
		lock (values)
			return values.TryGetValue(hVal, out value);
	}

	/// <summary>Sets the whole value (a tag's cached value read into a value object).</summary>
	internal short SetValue(int hVal, TagValue value)
	{
		lock (values)
		{
			if (!values.ContainsKey(hVal))
				return ErrorBadHandle;

			values[hVal] = value;
			return 0;
		}
	}

	/// <summary>
	/// Sets the value, or for an array value the element at index (converted to the array's type); good quality, now.
	/// </summary>
	private short SetElement<T>(int hVal, int index, T val)
	{
		lock (values)
		{
			if (!values.TryGetValue(hVal, out TagValue current))
				return ErrorBadHandle;

			IPSIValue value;
			if (current.Value != null && current.Value.IsArray)
			{
				// Clones first so the array inside the old TagValue, which earlier TryGetValue
				// callers may still hold, is not changed. The new element is converted to the
				// array's element type: SetValueAsDouble(h, 1, 7.0) on an int array [1, 2, 3]
				// stores [1, 7, 3].
				Array array = (Array)((Array)current.Value.ObjectValue).Clone();
				if (index < 0 || index >= array.Length)
					return CsaExports.ToErrorCode(OperationStatus.InvalidIndex);

				array.SetValue(Convert.ChangeType(val, array.GetType().GetElementType()), index);
				value = PSIValue.Create(array);
			}
			else
			{
				// A scalar or a still-empty value accepts only index 0, and the value then takes
				// the type of val, whatever type it had before.
				if (index != 0)
					return CsaExports.ToErrorCode(OperationStatus.InvalidIndex);

				value = PSIValue.Create(val);
			}

			values[hVal] = new TagValue(value, Quality.GoodGeneral, new Timestamp(DateTime.UtcNow));
			return 0;
		}
	}

	private short SetArray<T>(int hVal, T[] array)
	{
		// Replaces the whole value with the array, whatever it held before, regardless of its
		// earlier type or length.
		return SetValue(hVal, new TagValue(PSIValue.Create(array), Quality.GoodGeneral, new Timestamp(DateTime.UtcNow)));
	}

	internal short SetValueAsString(int hVal, int index, sbyte* val)
	{
		return SetElement(hVal, index, CsaExports.ReadAnsiString(val));
	}

	internal short SetValueAsInt32(int hVal, int index, int val)
	{
		return SetElement(hVal, index, val);
	}

	internal short SetValueAsUInt32(int hVal, int index, uint val)
	{
		return SetElement(hVal, index, val);
	}

	internal short SetValueAsUInt64(int hVal, int index, ulong val)
	{
		return SetElement(hVal, index, val);
	}

	internal short SetValueAsDouble(int hVal, int index, double val)
	{
		return SetElement(hVal, index, val);
	}

	internal short SetValueAsIntArray(int hVal, short length, int* pIntArray)
	{
		// Copies length elements out of native memory so the stored array no longer depends on the
		// caller's buffer.
		int[] array = new int[length];
		for (int i = 0; i < length; i++)
			array[i] = pIntArray[i];
		return SetArray(hVal, array);
	}

	internal short SetValueAsDoubleArray(int hVal, short length, double* pDoubleArray)
	{
		double[] array = new double[length];
		for (int i = 0; i < length; i++)
			array[i] = pDoubleArray[i];
		return SetArray(hVal, array);
	}

	internal int GetValueAsInt32(int hVal, int index, short* error)
	{
		if (!TryGetValue(hVal, out TagValue value))
			return Fail(error, 0);

		// A text that is not a number, or a number outside int's range, becomes the value error
		// and 0 in ReadAsNumber.
		return CsaExports.ReadAsNumber(() => CsaExports.GetTagValueAsInt(value, index, error), error);
	}

	internal uint GetValueAsUInt32(int hVal, int index, short* error)
	{
		if (!TryGetValue(hVal, out TagValue value))
			return Fail(error, 0u);

		return CsaExports.ReadAsNumber(() => CsaExports.GetTagValueAsUInt(value, index, error), error);
	}

	internal double GetValueAsDouble(int hVal, int index, short* error)
	{
		if (!TryGetValue(hVal, out TagValue value))
			return Fail(error, 0d);

		return CsaExports.ReadAsNumber(() => CsaExports.GetTagValueAsDouble(value, index, error), error);
	}

	internal short GetValueAsString(int hVal, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		if (!TryGetValue(hVal, out TagValue value))
			return ErrorBadHandle;

		return CsaExports.WriteTagValueAsString(value, index, pBuffer, nBufSize, bRegionalFormat);
	}

	internal short GetValueAsByteString(int hVal, int index, CSAValueType* pValueType, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		if (!TryGetValue(hVal, out TagValue value))
			return ErrorBadHandle;

		if (pValueType != null)
			*pValueType = CsaExports.GetCsaValueType(value);
		return CsaExports.WriteTagValueAsString(value, index, pBuffer, nBufSize, bRegionalFormat);
	}

	/// <summary>
	/// The index is not read; the whole value's quality is written.
	/// </summary>
	internal short GetValueQuality(int hVal, int index, ulong* pVal)
	{
		if (!TryGetValue(hVal, out TagValue value))
			return ErrorBadHandle;

		*pVal = (ulong)value.Quality;
		return 0;
	}

	// A value has one time: its value, quality and overall timestamps are the same.
	internal short GetTimestamp(int hVal, int index, ulong* pVal)
	{
		if (!TryGetValue(hVal, out TagValue value))
			return ErrorBadHandle;

		*pVal = (ulong)CsaExports.ToFileTime(value.Timestamp);
		return 0;
	}

	internal short GetQualityTimestamp(int hVal, int index, ulong* pVal)
	{
		return GetTimestamp(hVal, index, pVal);
	}

	internal short GetValueTimestamp(int hVal, int index, ulong* pVal)
	{
		return GetTimestamp(hVal, index, pVal);
	}

	/// <summary>
	/// Shared unknown-handle path of the numeric getters: error is optional, so with a null pointer
	/// the caller only gets the default return.
	/// </summary>
	private static T Fail<T>(short* error, T result)
	{
		if (error != null)
			*error = ErrorBadHandle;
		return result;
	}
}
