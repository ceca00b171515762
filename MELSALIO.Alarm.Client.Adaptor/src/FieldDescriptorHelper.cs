using System;
using System.Collections.Generic;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
	internal static class FieldDescriptorHelper
	{
		/// <summary>
		/// Keys are stored upper-cased invariantly, so lookups must upper-case too. A null
		/// dictionary or key is ignored, and a duplicate key throws.
		/// </summary>
		/// <summary>
		/// Adds an alias of a field (see AddFieldDescriptor).
		/// </summary>
		internal static void AddField(this Dictionary<string, IFieldDescriptor> dictionary, string key, AlarmFields value)
		{
			AddFieldDescriptor(dictionary, key, value);
		}

		internal static void AddFieldDescriptor(Dictionary<string, IFieldDescriptor> dictionary, string key, AlarmFields value)
		{
			if (dictionary != null && key != null)
			{
				dictionary.Add(key.ToUpperInvariant(), new AlarmFieldDescriptor(value));
			}
		}
	}
}
