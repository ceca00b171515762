-- Stand-in alarm database (SQLite) for the alarm server's ODBC driver: the tables and columns that
-- the alarm data-access layer (part 005) names in its SQL. One file per alarm server: <dir>/<server>.db.
CREATE TABLE CIAlarmObject (Id INTEGER PRIMARY KEY, Name TEXT, DisplayName TEXT, Description TEXT, Comment TEXT, Equipment TEXT,
    AlarmSource TEXT, AlarmType TEXT, TypeNum SMALLINT, AlarmArea TINYINT UNSIGNED, AlarmCategory INTEGER, AlarmPrivilege TINYINT UNSIGNED, Priority TINYINT UNSIGNED,
    StateNumeric SMALLINT, Quality INTEGER, AcqError SMALLINT, Delay INTEGER, DeltaTime INTEGER, HelpPage TEXT, Historian BIT,
    PagingEnabled BIT, PagingGroup TEXT, Latched BIT, ShowOnActive BIT, ShowOnConfig BIT, DisplayTime TIMESTAMP, OnTime TIMESTAMP,
    OffTime TIMESTAMP, AckTime TIMESTAMP, DisableEndTime TIMESTAMP, DisableComment TEXT);
CREATE TABLE CIAnalogAlarm (Id INTEGER PRIMARY KEY, Value REAL, SetPoint REAL, High REAL, HighHigh REAL, Low REAL, Lowlow REAL,
    Deviation REAL, Rate REAL, DeadBand REAL, Format INTEGER, HighDelay INTEGER, HighHighDelay INTEGER, LowDelay INTEGER,
    LowLowDelay INTEGER, DeviationDelay INTEGER);
CREATE TABLE CIMultiStateDigAlarm (Id INTEGER PRIMARY KEY, CurrentStateDesc TEXT, OldStateDesc TEXT, OldStateNumeric SMALLINT,
    SuppressionLevel TINYINT UNSIGNED, SuppressionGroup INTEGER);
CREATE TABLE CAlarm (Id INTEGER PRIMARY KEY, ReceiptTime TIMESTAMP);
CREATE TABLE CDBEventJournal (Id INTEGER, SeqNo INTEGER, RecordId TEXT, InvariantRecordId TEXT, RecordTime TIMESTAMP, StartTime TIMESTAMP, ReceiptTime TIMESTAMP,
    Source TEXT, Category TEXT, Message TEXT, User TEXT, ClientAddressDesc TEXT, CustomStringField TEXT, CommentNo INTEGER,
    CustomNumericField2 SMALLINT, CustomNumericField3 INTEGER, AlarmStateDesc TEXT);
CREATE TABLE CDBAlarmSummary (Id INTEGER, SeqNo INTEGER, RecordId TEXT, InvariantRecordId TEXT, Tag TEXT, Deleted BIT, RecordTime TIMESTAMP,
    InactiveTime TIMESTAMP, AckTime TIMESTAMP, DisabledTime TIMESTAMP, CustomStringField1 TEXT, CustomStringField2 TEXT,
    CustomStringField3 TEXT, CustomStringField4 TEXT, CustomStringField5 TEXT, CustomStringField6 TEXT, CustomNumericField1 SMALLINT,
    CustomNumericField2 TINYINT UNSIGNED, CustomNumericField3 TINYINT UNSIGNED, CustomNumericField7 SMALLINT, CustomNumericField13 BIGINT,
    CustomNumericField16 REAL, CustomNumericField17 REAL);
CREATE TABLE CDBEventFile (STARTTIME TIMESTAMP, RECORDCOUNT INTEGER);
CREATE TABLE CDBAlarmSummaryFile (STARTTIME TIMESTAMP, RECORDCOUNT INTEGER);
CREATE TABLE DTAlarmState (StateBits TINYINT UNSIGNED, StateDesc TEXT);
CREATE TABLE DTAlarmLogState (StateBits TINYINT UNSIGNED, StateDesc TEXT);
CREATE TABLE DTAlarmSumState (StateBits TINYINT UNSIGNED, StateDesc TEXT);
CREATE TABLE DTTimeQuality (TimeQuality TINYINT UNSIGNED, TimeQualityDesc TEXT);
CREATE TABLE DTAlarmType (TypeBits SMALLINT, TypeDesc TEXT);
