/*
 * Declares what an alarm evaluator exposes: a raw pointer to native runtime data, subscription
 * control by poll time and deadband, evaluation, an area check, conversion to an alarm row, and
 * two events. OnStateChanged listeners get a StateChangedArgs with old and new state, time parts,
 * acquisition error, quality and description. OnDataUpdated passes only the evaluator itself.
 */
using JaldeMex.AlmCommon;
using static Torleren.PelnoVik.Alarm.Server.IAlarmEvaluator;
namespace Torleren.PelnoVik.Alarm.Server
{
    public interface IAlarmEvaluator
    {
      unsafe ALMRUNTIME* AlarmRuntime { get; }
      event StateChangedHandler OnStateChanged;
      event DataUpdatedHandler OnDataUpdated;

        bool Subscribed { get; }
      string Cluster { get; }
      IAlarmCategory Category { get; set; }
      int RecNo { get; }
      void OnAlarmStateUpdated(bool fireUpdateEvent);
      void OnConfigurationUpdated(bool fireUpdateEvent);

      unsafe void SwapRDB(ALMRDB* pNewRDB);

      void Subscribe(uint pollTime, double dDeadband);

      void Unsubscribe(bool bReload);

      void Evaluate();

      bool ClientCheckArea();

      IAlarmRow ToAlarmRow();

      public delegate void StateChangedHandler(StateChangedArgs args);

      public delegate void DataUpdatedHandler(IAlarmEvaluator evaluator);

      public class StateChangedArgs
      {
        public IAlarmEvaluator Evaluator { get; set; }
        public int Time { get; set; }
        public int Milli { get; set; }
        public short OldState { get; set; }
        public short NewState { get; set; }
        public short AcqError { get; set; }
        public uint Quality { get; set; }
        public string Description { get; set; }
      }

      /// <summary>
      /// Handlers receive this subtype through the base-typed StateChangedArgs parameter, so they
      /// must downcast to read the value and setpoint and the flags marking which of them changed.
      /// </summary>
      public class AnalogStateChangedArgs : StateChangedArgs
      {
          public float Value { get; set; }
          public bool ValueChanged { get; set; }
          public float Setpoint { get; set; }
          public bool SetpointChanged { get; set; }
      }

    }
}
