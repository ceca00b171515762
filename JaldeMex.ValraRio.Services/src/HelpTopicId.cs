/*
 * Numeric help topic IDs. The values are set by hand, so reordering the members changes nothing,
 * but changing a number changes the ID sent for that name. The enum is not marked as flags.
 * Several names at the end are aliases that share a value with an earlier member, and
 * Enum.ToString on such a value may return either name.
 */
namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Identifies help topics.
    /// </summary>
    public enum HelpTopicId
    {
        /// <summary>
        /// Zero is also the value of a zero-initialised field, so an unset HelpTopicId reads as
        /// Default, and equally as Unspecified and Introduction, which alias it.
        /// </summary>
        Default = 0,
        /// <summary>
        /// The values are not contiguous and do not follow the member names. Keep each value unique
        /// unless an alias is intended.
        /// </summary>
        CMD_OPEN_properties_def = 8196,
        Include_Properties = 8200,
        Bkup_Password_Properties = 8220,
        Cmd_Copy_Properties = 8240,
        CMD_PasteTag_Properties = 8270,
        CMD_PasteFunc_Properties = 8280,
        CMD_FindFunction_Properties = 8290,
        Variable_Tags_Properties = 8300,
        Cmd_Refresh_Help = 8310,
        Cmd_Import_Help = 8320,
        Cmd_Export_Help = 8330,
        HelpTopic_Trend_Appearance_General = 8750,
        System_Keyboard_Properties = 9020,
        Keyboard_Keys_Properties = 9030,
        Alarm_Categories_Properties = 9050,
        Alarm_Modes_Properties = 9053,
        Alarm_Priorities_Properties = 9055,
        Alarm_Responses_Properties = 9057,
        Digital_Alarms_Properties = 9060,
        Time_Stamped_Digital_Alarms_Properties = 9070,
        Multi_Digital_Alarms_Properties = 9080,
        Time_Stamped_Alarms_Properties = 9090,
        Time_Stamped_Analog_Alarms_Properties = 9100,
        Analog_Alarms_Properties = 9110,
        Advanced_alarms_properties = 9120,
        Fonts_Properties = 9130,
        Events_Properties = 9140,
        Accumulator_Properties = 9150,
        Trend_Tags_Properties = 9160,
        SPC_Tag_Properties = 9170,
        Reports_Properties = 9180,
        Users_Properties = 9190,
        Groups_Properties = 9200,
        Labels_Properties = 9210,
        Styles_Properties = 9215,
        Devices_Properties = 9220,
        Roles_Properties = 9225,
        Remapping_Properties = 9470,
        Server_Properties = 9480,
        Boards_Properties = 9490,
        Ports_Properties = 9500,
        IO_Devices_Properties = 9510,
        Modems_Properties = 9520,
        Compile_Error_Properties = 9640,
        Parameters_Properties = 10600,
        Alarm_Servers_Properties = 12120,
        Report_Servers_Properties = 12130,
        Trend_Servers_Properties = 12140,
        Cluster_Properties = 12150,
        Computer_Properties = 12155,
        Network_Address_Properties = 12160,
        Local_Variable_Properties = 12170,
        TimeSyncConfig_Help = 13110,
        Menu_Standard_Configuration_Properties = 14020,
        Web_Client_Files_Properties = 14450,
        Languages_Standard_Properties = 14451,
        Languages_Industrial_Properties = 14452,
        OPC_DA_Servers_Properties = 14460,
        Equipment_States_Properties = 15000,
        Equipment_Types_Properties = 15010,
        EQUIPMENT_FORM = 15100,
        EWS_WEB_Servers_Properties = 17000,
        /// <summary>
        /// From here most entries step by 10. The exceptions are 23005 and the unused values 23110
        /// and 23200.
        /// </summary>
        Topology_View_Computers = 23000,
        Topology_View_Clusters = 23005,
        Topology_View_Profiles = 23010,
        Deployment_Deploy = 23020,
        Deployment_Build = 23030,
        Deployment_Settings = 23040,
        License = 23050,
        Navigation_Bar = 23060,
        Compile_Messages_Error = 23070,
        Compile_Messages_Warning = 23080,
        Compile_Messages_Fatal = 23090,
        TorlerenPages_Properties = 23100,
        Screen_Profiles_Properties = 23120,
        Equipment_RuntimeParameters_Properties = 23130,
        TorlerenLibraries_Properties = 23140,
        Content_Types_Properties = 23150,
        IndustrialLibraries_Properties = 23160,
        Create_NewIndustrialLibrary_Help = 23170,
        Create_NewIndustrialSymbol_Help = 23180,
        IndustrialPages_Properties = 23190,
        Create_NewIndustrialPage_Help = 23210,
        Menu_Industrial_Configuration_Properties = 23220,
        CopyStyles_Help = 23230,
        Equipment_ConfigurationParameters_Properties = 23240,
        Equipment_References_Properties = 23250,
        MelnovoConnectLearnMore = 27000,

        /// <summary>
        /// No topic: the help opens at its start page. The names below stand for topics listed above.
        /// </summary>
        None = -1,
        /// <summary>
        /// Each alias becomes the same number as its target at compile time, so Unspecified ==
        /// Default is true and both are 0.
        /// </summary>
        Unspecified = Default,
        /// <summary>
        /// This is also 0, so Introduction, Unspecified and Default cannot be told apart once
        /// converted to a number.
        /// </summary>
        Introduction = Default,
        /// <summary>
        /// This equals 23170. A switch cannot have case labels for both this and
        /// Create_NewIndustrialLibrary_Help, because they are the same constant.
        /// </summary>
        NewIndustrialLibrary = Create_NewIndustrialLibrary_Help,
        NewIndustrialSymbol = Create_NewIndustrialSymbol_Help,
        NewPageDialog = Create_NewIndustrialPage_Help,
        /// <summary>
        /// This equals 23230. A rename of CopyStyles_Help must be carried over here as well, or
        /// this alias fails to compile.
        /// </summary>
        PelnoVik_workspace_copy_styles = CopyStyles_Help,
        /// <summary>
        /// Maps to Users_Properties (9190), so Enum.Parse on either name yields the same value.
        /// </summary>
        SecurityUserAccessControl = Users_Properties,
        /// <summary>
        /// Maps to 14451, the standard entry, rather than Languages_Industrial_Properties at 14452.
        /// </summary>
        ChangingYourLanguage = Languages_Standard_Properties,
    }
}
