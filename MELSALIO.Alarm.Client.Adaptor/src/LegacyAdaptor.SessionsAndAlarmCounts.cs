/*
 * Part of LegacyAdaptor: it finds user sessions, picks database credentials, builds filter
 * strings, creates alarm and count filters, and helps turn alarm rows into samples. Boolean arrays
 * from the area and summary-category callbacks are turned into range conditions by
 * TranslateArrayToFilterString, and the two category strings are cached in fields after their
 * first use. AlarmCreateFilter parses a row filter with the default parser or a lazily built
 * custom one, then asks the alarm model for the filter. ReleaseTask sets m_isValid to false and
 * releases every session proxy, so connection events stop being forwarded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public partial class LegacyAdaptor : IDisposable
	{
		#region Members

		private static string LoggingCategory = "LegacyAdaptor";
		private static LegacyAdaptor m_instance = null;

		private static int m_countIDLast = -1;

		#endregion

		#region Functions
		private IUserConnectionSessionProxy FindUserSession(TorlerenUser user)
		{
			// Returns null when there is no session dictionary or the user has no entry.
			IUserConnectionSessionProxy userSession = null;
			if (m_userSessions != null)
			{
				m_userSessions.TryGetValue(user, out userSession);
			}

			return userSession;
		}

		private IDBCredential GetDBCredential(TorlerenUser user)
		{
			IDBCredential credential;
			// Only the user name "View Only", in any letter case, gets a guest credential; every
			// other name gets a DBCredential.
			if (String.Equals(user.UserName, "View Only", StringComparison.InvariantCultureIgnoreCase))
			{
				credential = new GuestDBCredential();
			}
			else
			{
				credential = new DBCredential(user.UserName);
			}
			return credential;
		}

		private bool IsDefaultServerUserSession(IUserConnectionSession userSession)
		{
			// A null session is never the default server user.
			if (userSession == null) return false;

			return String.Equals(userSession.UserCredential.UserName, "\\Default server user", StringComparison.InvariantCultureIgnoreCase);
		}

		private void OnConnectionStatusEvent(ConnectionStatusChangedEventArgs args)
		{
			// Events are passed on only while m_isValid is true, and ReleaseTask sets it to false.
			if (m_isValid)
			{
				if (UserSessionConnectionStatusEventHandler != null)
				{
					UserSessionConnectionStatusEventHandler(args);
				}
			}
		}

		private bool[] GetDefaultUserAreaArray()
		{
			// With no callback registered this returns null, and TranslateArrayToFilterString then
			// yields an empty string.
			if (m_AlarmClientGetDefaultUserArea != null)
			{
				return m_AlarmClientGetDefaultUserArea();
			}
			else
			{
				return null;
			}
		}

		private string GetDefaultUserAreaFilterString()
		{
			return TranslateArrayToFilterString(GetDefaultUserAreaArray(), "AREA");
		}

		/// <summary>
		/// Example: filter "AREA=1" with field "AREA" gives "(AREA=1) OR (AREA=" followed by the
		/// parser's null token and ")", so rows with no value also match.
		/// </summary>
		private string JoinWithNullHandling(string filterString, string field)
		{
			return String.Format(
				CultureInfo.InvariantCulture,
				"({0}) {1} ({2}{3}{4})",
				filterString,
				"OR",
				field,
				"=",
				FilterParserDefs.NullString);
		}

		/// <summary>
		/// Each run of true entries becomes one condition, and the conditions are joined with " OR
		/// ". Example: [T,T,F,T] with "AREA" gives "AREA&gt;=0 AND AREA&lt;=1 OR AREA=3", with
		/// count 2+1=3.
		/// </summary>
		private string TranslateArrayToFilterString(bool[] boolArray, string fieldName)
		{
			StringBuilder filterString = new StringBuilder();

			if (boolArray != null)
			{
				long length = boolArray.Length;

				//split array by 'true' regions, and create filter string
				int count = 0;
				int start = 0;
				int end = -1;

				for (int i = 0; i < length; i++)
				{
					if (boolArray[i])//if area is active
					{
						// A new run starts only when none is open (end < start).
						start = (end < start) ? i : start;
						end = i;
					}
					else
					{
						if (start <= end)
						{
							AddRangeToFilterString(filterString, start, end, fieldName);
							count += (end > start) ? 2 : 1;
							// Setting end to -1 closes the run, because start is never negative,
							// so end < start until the next true entry.
							end = -1;
						}
					}
				}

				// A run that reaches the end of the array is written here.
				if (start <= end)
				{
					AddRangeToFilterString(filterString, start, end, fieldName);
					count += (end > start) ? 2 : 1;
				}

				// count adds two comparisons per range and one per single index. Above 1000 the
				// result is empty, the same as for a null array.
				if (count > 1000)
				{
					LoggingHelper.WriteLog(
						LoggingConstraint.Create(
							0,
							TraceEventType.Error,
							"AlarmClientAdaptor"),
						FormattedMethodName("LegacyAdaptor::TranslateArrayToFilterString"),
						FormatHelper.Create("Too many filter conditions; limit = 1000. Filter={0}", filterString.ToString()));

					//[SCAR #260 Case 1.1]
					//discard filter string if it became too complex
					filterString.Clear();
				}

			}

			return filterString.ToString();
		}

		private static void AddRangeToFilterString(StringBuilder sb, int start, int end, string fieldName)
		{
			if (sb != null && end >= start)
			{
				if (sb.Length > 0)
				{
					sb.Append(" OR ");
				}

				if (end > start)
				{
					sb.AppendFormat("{0}>={1} AND {0}<={2}", fieldName, start, end);
				}
				else
				{
					sb.AppendFormat("{0}={1}", fieldName, start);
				}

			}
		}

		#region AlarmCount Methods
		/// <summary>
		/// A handle is free when no count session is stored under that ID.
		/// </summary>
		private static bool IsAvailableAlarmCountHandle(LegacyAdaptor legacyAdaptor, int prospectiveHandle)
		{
			return !legacyAdaptor.m_countSessionsByID.ContainsKey(prospectiveHandle);
		}

		private IAlarmFilter AlarmCreateFilter(FilterType filterType, string filterString, string fields, string orderKeys, string clusterNames, bool bUseDefaultParser)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(
					30,
					TraceEventType.Information,
					"AlarmClientAdaptor"),
				FormattedMethodName("LegacyAdaptor::AlarmCreateFilter"),
				FormatHelper.Create(" filterType={0} filterString={1} fields={2} orderKeys={3} clusterNames={4} bUseDefaultParser={5}",
				filterType,
				filterString != null ? filterString : "<nullptr>",
				fields != null ? fields : "<nullptr>",
				orderKeys != null ? orderKeys : "<nullptr>",
				clusterNames != null ? clusterNames : "<nullptr>",
				bUseDefaultParser)
				);

			//[SCAR #260 Case 1.2]
			//replace invalid filter types with default
			filterType = (FilterType.None != filterType) ? filterType : FilterType.Alarm;

			IAlarmFilter filter = null;

			string parsedFilterString = null;
			AlarmError result;

			// A filter is built only when parsing returns Success; otherwise null is returned.
			if (bUseDefaultParser)
			{
				result = AlarmFilter.ParseRowFilters(filterString, ref parsedFilterString); //only handles translation conversion
			}
			else
			{
				// The custom parser is built once and then reused; while TranslationDictionary is
				// null it stays null and null is passed in.
				if (m_filterParser == null && AlarmFilter.TranslationDictionary != null)
				{
					m_filterParser = new AlarmClientFilterParser(AlarmFilter.TranslationDictionary, AlarmFields.ALARM | AlarmFields.DBNEWVALID | AlarmFields.DBADDVALID | AlarmFields.DBACKOPER | AlarmFields.DBACKTIME | AlarmFields.DBACKUSER);
				}

				result = AlarmFilter.ParseRowFilters(filterString, ref parsedFilterString, m_filterParser);
			}

			if (AlarmError.Success == result)
			{
				filter = m_alarmModel.CreateFilter(filterType, parsedFilterString, fields, orderKeys, clusterNames);
			}

			return filter;
		}

		private IAlarmFilter AlarmCreateCountFilter(FilterType filterType, string filterString)
		{
			// The field list is the comma-joined names of the type's primary-key fields, with the
			// default parser and no order keys or clusters.
			return AlarmCreateFilter(filterType, filterString, String.Join(",", AlarmFilterConstants.PrimaryKeysByType[filterType].Select(new Func<AlarmFields, string>(DataAccessFilterEngineHelper.AlarmFieldToName))), null, null, true);
		}

		private bool TryGetByID(int nCountID, ref LegacyAdaptorAlarmCount alarmCount)
		{
			// Returns false when the dictionary does not exist yet.
			if (m_countSessionsByID != null)
			{
				return m_countSessionsByID.TryGetValue(nCountID, out alarmCount);
			}
			return false;
		}

		private void AlarmCountFlush()
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(
					30,
					TraceEventType.Information,
					"AlarmClientAdaptor"),
				FormattedMethodName("LegacyAdaptor::AlarmCountFlush"));

			if (m_countSessionsByID != null)
			{
				// The values are copied to a list first, so the discard loop does not go through
				// the dictionary itself.
				List<LegacyAdaptorAlarmCount> legacyAdaptorAlarmCountList = new List<LegacyAdaptorAlarmCount>();
				foreach (LegacyAdaptorAlarmCount legacyAdaptorAlarmCount in m_countSessionsByID.Values)
				{
					legacyAdaptorAlarmCountList.Add(legacyAdaptorAlarmCount);
				}

				foreach (LegacyAdaptorAlarmCount legacyAdaptorAlarmCount in legacyAdaptorAlarmCountList)
				{
					AlarmCountDiscard(legacyAdaptorAlarmCount);
				}
			}
		}

		private static string AlarmRowToInvariantRecordId(IAlarmRow row)
		{
			return row.InvariantRecordId;
		}

		/// <summary>
		/// Rounds time up to the next point on a grid of step period aligned at syncedTime.
		/// Example: time 25, period 10, synced 3 gives 23, which is below 25, so 33; synced 50
		/// gives 50-20=30. A period of zero throws DivideByZeroException.
		/// </summary>
		private long GetTimeRoundedUp(long time, long period, long syncedTime)
		{
			long roundedTime;
			if (syncedTime <= time)
			{
				roundedTime = (time - syncedTime) / period * period + syncedTime;
				if (roundedTime < time) roundedTime += period;
			}
			else
			{
				roundedTime = syncedTime - (syncedTime - time) / period * period;
			}

			return roundedTime;
		}

		/// <summary>
		/// Walks down from pos while record times are at or below roundedTime, and count ends as
		/// the number of rows in the group. Example: times 100, 105, 130 at positions 5, 4, 3 with
		/// rounded time 120 group positions 5 and 4, so Time=5/2+100=102, Multiple is set and
		/// outPos=3.
		/// </summary>
		private short CalculateSampleForPeriod(IAlarmView alarmView, int pos, int size, long roundedTime, List<AlarmSample> samples, ref int outPos)
		{
			int count = 1;
			long firstTime = ToFileTimeUtc(alarmView[pos].RecordTime);
			long totalOffset = 0;

			for (pos--; pos >= 0; pos--, count++)
			{
				long time = ToFileTimeUtc(alarmView[pos].RecordTime);
				if (time > roundedTime) break;
				totalOffset += time - firstTime;
			}

			// pos goes back to the lowest index in the group, whose state and comment fill the
			// sample.
			pos++;
			IAlarmRow row = alarmView[pos];

			AlarmSample sample = new AlarmSample();

			// The sample time is the integer mean of the grouped times, stored as an offset from
			// the first time to keep the sum small.
			sample.Time = totalOffset / count + firstTime;

			AlarmValue value;
			value = new AlarmValue(row.StateNumeric);
			value.Good = true;

			if (count > 1)
			{
				value.Multiple = true;
			}

			sample.Value = value;

			if (!String.IsNullOrEmpty(row.AlarmComment))
			{
				sample.Comment = row.AlarmComment;
			}

			// outPos points to the row just below the group, or -1 when the walk reached index 0.
			if (pos > 0) outPos = pos - 1;
			else outPos = -1;

			samples.Add(sample);

			return 0;
		}
		#endregion

		#region Helper Methods
		private long ToFileTimeUtc(DateTime dt)
		{
			// A zero-tick DateTime maps to 0 and is not converted.
			if (dt.Ticks > 0)
			{
				return dt.ToFileTimeUtc();
			}
			else
			{
				return 0;
			}
		}

		private string GetShowSummaryCategoryFilterString()
		{
			// The result is cached after the first call, and an empty filter is stored as
			// String.Empty so the callback is not asked again.
			if (m_showSummaryCategoryFilterString == null)
			{
				string filterString = TranslateArrayToFilterString(GetShowSummaryCategories(), "CATEGORY");

				if (String.IsNullOrEmpty(filterString))
				{
					m_showSummaryCategoryFilterString = String.Empty;
				}
				else
				{
					m_showSummaryCategoryFilterString = filterString;
				}
			}

			return m_showSummaryCategoryFilterString;
		}

		private string GetShowSOECategoryFilterString()
		{
			if (m_showSOECategoryFilterString == null)
			{
				// Uses the same summary-category array as the summary filter, then adds a
				// null-category clause so uncategorized rows also pass. The clause is left out
				// when the category filter is empty.
				StringBuilder filterString = new StringBuilder(TranslateArrayToFilterString(GetShowSummaryCategories(), "CATEGORY"));

				if (String.IsNullOrEmpty(filterString.ToString()))
				{
					m_showSOECategoryFilterString = String.Empty;
				}
				else
				{
					filterString.AppendFormat(" {0} CATEGORY {1} {2}", "OR", "=", FilterParserDefs.NullString);
					m_showSOECategoryFilterString = filterString.ToString();
				}
			}

			return m_showSOECategoryFilterString;
		}

		private bool[] GetShowSummaryCategories()
		{
			if (m_AlarmClientGetShowSummaryCategories != null)
			{
				return m_AlarmClientGetShowSummaryCategories();
			}
			else
			{
				return null;
			}
		}

		private void ReleaseTask(Task task)
		{
			// m_isValid is cleared first so OnConnectionStatusEvent stops forwarding. Each proxy
			// is unregistered, released at once with Execute, and then the dictionary is emptied.
			m_isValid = false;
			foreach (IUserConnectionSessionProxy proxy in m_userSessions.Values)
			{
				proxy.ConnectionStatusChanged.Unregister(new TaskCallbackMethod<ConnectionStatusChangedEventArgs>(OnConnectionStatusEvent));
				((IReleasable)proxy).Release().Execute();
			}
			m_userSessions.Clear();
		}

		private static bool IsValidTime(DateTime dt)
		{
			DateTime validDateTimeMin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			DateTime validDateTimeMax = DateTime.MaxValue;

			// Comparison uses ticks only, ignoring DateTimeKind, and the epoch itself counts as
			// invalid.
			return (dt > validDateTimeMin && dt <= validDateTimeMax);
		}


		#region IDisposable Members
		protected virtual void Dispose(bool disposing)
		{
			// Managed cleanup runs only when called from Dispose(), which passes true and
			// suppresses finalization.
			if (disposing)
			{
				DisposeManaged();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion


		#endregion

		#endregion
	}
}
