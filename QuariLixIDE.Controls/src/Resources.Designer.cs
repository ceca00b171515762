//------------------------------------------------------------------------------
// Strongly typed access to Resources.resx (written in the form ResGen gives).
//------------------------------------------------------------------------------
namespace JaldeMex.ValraRio.Controls {
    using System;

    public class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("JaldeMex.ValraRio.Controls.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string AaspkgFilter {
            get { return ResourceManager.GetString("AaspkgFilter", resourceCulture); }
        }

        public static string AaspkgName {
            get { return ResourceManager.GetString("AaspkgName", resourceCulture); }
        }

        public static string AbortAndExitButton_Label {
            get { return ResourceManager.GetString("AbortAndExitButton_Label", resourceCulture); }
        }

        public static string AboutBox_Label {
            get { return ResourceManager.GetString("AboutBox_Label", resourceCulture); }
        }

        public static string ActiveProjectIsDifferent_ToolTip {
            get { return ResourceManager.GetString("ActiveProjectIsDifferent_ToolTip", resourceCulture); }
        }

        public static string ActiveProjectVersionIsDifferent_ToolTip {
            get { return ResourceManager.GetString("ActiveProjectVersionIsDifferent_ToolTip", resourceCulture); }
        }

        public static string ActiveProject_Label {
            get { return ResourceManager.GetString("ActiveProject_Label", resourceCulture); }
        }

        public static string AddGroupDialog_BusyMessage {
            get { return ResourceManager.GetString("AddGroupDialog_BusyMessage", resourceCulture); }
        }

        public static string AddGroupDialog_Text {
            get { return ResourceManager.GetString("AddGroupDialog_Text", resourceCulture); }
        }

        public static string AddGroupDialog_Title {
            get { return ResourceManager.GetString("AddGroupDialog_Title", resourceCulture); }
        }

        public static string AddressDescription_Format {
            get { return ResourceManager.GetString("AddressDescription_Format", resourceCulture); }
        }

        public static string Browse_NewIndustrialGraphicsPage_DefaultName {
            get { return ResourceManager.GetString("Browse_NewIndustrialGraphicsPage_DefaultName", resourceCulture); }
        }

        public static string Browse_NewIndustrialLibrary_DefaultName {
            get { return ResourceManager.GetString("Browse_NewIndustrialLibrary_DefaultName", resourceCulture); }
        }

        public static string Browse_NewIndustrialSymbol_DefaultName {
            get { return ResourceManager.GetString("Browse_NewIndustrialSymbol_DefaultName", resourceCulture); }
        }

        public static string Browse_NewLibrary_Error {
            get { return ResourceManager.GetString("Browse_NewLibrary_Error", resourceCulture); }
        }

        public static string Browse_NewPage_Error {
            get { return ResourceManager.GetString("Browse_NewPage_Error", resourceCulture); }
        }

        public static string Browse_NewSymbol_Error {
            get { return ResourceManager.GetString("Browse_NewSymbol_Error", resourceCulture); }
        }

        public static string Browse_OpenCompositeGenie_Error {
            get { return ResourceManager.GetString("Browse_OpenCompositeGenie_Error", resourceCulture); }
        }

        public static string Browse_OpenIndustrialGraphic_Error {
            get { return ResourceManager.GetString("Browse_OpenIndustrialGraphic_Error", resourceCulture); }
        }

        public static string Browse_OpenIndustrialGraphic_ModalDialogError {
            get { return ResourceManager.GetString("Browse_OpenIndustrialGraphic_ModalDialogError", resourceCulture); }
        }

        public static string Browse_ProjectContainsNoLibraries_Prompt {
            get { return ResourceManager.GetString("Browse_ProjectContainsNoLibraries_Prompt", resourceCulture); }
        }

        public static string Browse_RenameGraphicReferences_Error {
            get { return ResourceManager.GetString("Browse_RenameGraphicReferences_Error", resourceCulture); }
        }

        public static string Browse_RenameGraphic_DuplicateItem_Message {
            get { return ResourceManager.GetString("Browse_RenameGraphic_DuplicateItem_Message", resourceCulture); }
        }

        public static string Browse_RenameLibrary_Error {
            get { return ResourceManager.GetString("Browse_RenameLibrary_Error", resourceCulture); }
        }

        public static string CancelButton_Label {
            get { return ResourceManager.GetString("CancelButton_Label", resourceCulture); }
        }

        public static string ClosingApplication_BusyMessage {
            get { return ResourceManager.GetString("ClosingApplication_BusyMessage", resourceCulture); }
        }

        public static string ClosingApplication_GraphicsBuilderDirtyMessage {
            get { return ResourceManager.GetString("ClosingApplication_GraphicsBuilderDirtyMessage", resourceCulture); }
        }

        public static string ClosingUploader_BusyMessage {
            get { return ResourceManager.GetString("ClosingUploader_BusyMessage", resourceCulture); }
        }

        public static string Cluster_Independent_Servers {
            get { return ResourceManager.GetString("Cluster_Independent_Servers", resourceCulture); }
        }

        public static string CompilationErrors_Caclulating {
            get { return ResourceManager.GetString("CompilationErrors_Caclulating", resourceCulture); }
        }

        public static string CompilationFailed_E_Format {
            get { return ResourceManager.GetString("CompilationFailed_E_Format", resourceCulture); }
        }

        public static string CompilationFailed_E_W_Format {
            get { return ResourceManager.GetString("CompilationFailed_E_W_Format", resourceCulture); }
        }

        public static string CompilationSucceeded {
            get { return ResourceManager.GetString("CompilationSucceeded", resourceCulture); }
        }

        public static string CompilationSucceeded_W_Format {
            get { return ResourceManager.GetString("CompilationSucceeded_W_Format", resourceCulture); }
        }

        public static string CompileButton_Label_UpperCase {
            get { return ResourceManager.GetString("CompileButton_Label_UpperCase", resourceCulture); }
        }

        public static string CompileDialogMessage {
            get { return ResourceManager.GetString("CompileDialogMessage", resourceCulture); }
        }

        public static string CompileDialogTitle {
            get { return ResourceManager.GetString("CompileDialogTitle", resourceCulture); }
        }

        public static string Compiling_Title {
            get { return ResourceManager.GetString("Compiling_Title", resourceCulture); }
        }

        public static string ConfigFolder_Label {
            get { return ResourceManager.GetString("ConfigFolder_Label", resourceCulture); }
        }

        public static string Configure_AEL_DialogTitle {
            get { return ResourceManager.GetString("Configure_AEL_DialogTitle", resourceCulture); }
        }

        public static string ConfirmButton_Label {
            get { return ResourceManager.GetString("ConfirmButton_Label", resourceCulture); }
        }

        public static string ConfirmSaveOnCommand_Prompt {
            get { return ResourceManager.GetString("ConfirmSaveOnCommand_Prompt", resourceCulture); }
        }

        public static string ConfirmSaveOnCommand_Text {
            get { return ResourceManager.GetString("ConfirmSaveOnCommand_Text", resourceCulture); }
        }

        public static string CopyStyles_Confirm_Message {
            get { return ResourceManager.GetString("CopyStyles_Confirm_Message", resourceCulture); }
        }

        public static string CopyStyles_Copying_Message {
            get { return ResourceManager.GetString("CopyStyles_Copying_Message", resourceCulture); }
        }

        public static string CopyStyles_Error_Message {
            get { return ResourceManager.GetString("CopyStyles_Error_Message", resourceCulture); }
        }

        public static string CopyStyles_Label {
            get { return ResourceManager.GetString("CopyStyles_Label", resourceCulture); }
        }

        public static string Copy_Label {
            get { return ResourceManager.GetString("Copy_Label", resourceCulture); }
        }

        public static string CouldNotReadErrlogFile {
            get { return ResourceManager.GetString("CouldNotReadErrlogFile", resourceCulture); }
        }

        public static string Create_Label {
            get { return ResourceManager.GetString("Create_Label", resourceCulture); }
        }

        public static string DataFolder_Label {
            get { return ResourceManager.GetString("DataFolder_Label", resourceCulture); }
        }

        public static string DeleteButton_Label {
            get { return ResourceManager.GetString("DeleteButton_Label", resourceCulture); }
        }

        public static string DeleteConfirm_IndustrialLibrary {
            get { return ResourceManager.GetString("DeleteConfirm_IndustrialLibrary", resourceCulture); }
        }

        public static string DeleteConfirm_ManyItems {
            get { return ResourceManager.GetString("DeleteConfirm_ManyItems", resourceCulture); }
        }

        public static string DeleteItem_BusyMessage {
            get { return ResourceManager.GetString("DeleteItem_BusyMessage", resourceCulture); }
        }

        public static string DeleteItem_Label {
            get { return ResourceManager.GetString("DeleteItem_Label", resourceCulture); }
        }

        public static string DeleteLibrary_BusyMessage {
            get { return ResourceManager.GetString("DeleteLibrary_BusyMessage", resourceCulture); }
        }

        public static string DeleteLibrary_Label {
            get { return ResourceManager.GetString("DeleteLibrary_Label", resourceCulture); }
        }

        public static string Delete_Label {
            get { return ResourceManager.GetString("Delete_Label", resourceCulture); }
        }

        public static string DeployToDevice_Please_select_a_project {
            get { return ResourceManager.GetString("DeployToDevice_Please_select_a_project", resourceCulture); }
        }

        public static string DeployToDevice_Please_select_compatible {
            get { return ResourceManager.GetString("DeployToDevice_Please_select_compatible", resourceCulture); }
        }

        public static string DeployToDevice_Please_select_version {
            get { return ResourceManager.GetString("DeployToDevice_Please_select_version", resourceCulture); }
        }

        public static string DeployToDevices_Please_select_compatible {
            get { return ResourceManager.GetString("DeployToDevices_Please_select_compatible", resourceCulture); }
        }

        public static string Deploy_Label {
            get { return ResourceManager.GetString("Deploy_Label", resourceCulture); }
        }

        public static string Deploying_Label {
            get { return ResourceManager.GetString("Deploying_Label", resourceCulture); }
        }

        public static string DeploymentGroupCheckBoxTooltip {
            get { return ResourceManager.GetString("DeploymentGroupCheckBoxTooltip", resourceCulture); }
        }

        public static string DeploymentNoProfileName {
            get { return ResourceManager.GetString("DeploymentNoProfileName", resourceCulture); }
        }

        public static string DeploymentNodeCheckBoxTooltip {
            get { return ResourceManager.GetString("DeploymentNodeCheckBoxTooltip", resourceCulture); }
        }

        public static string DeploymentServiceManager_ContactAdministrator {
            get { return ResourceManager.GetString("DeploymentServiceManager_ContactAdministrator", resourceCulture); }
        }

        public static string DeploymentServiceManager_NoPermission {
            get { return ResourceManager.GetString("DeploymentServiceManager_NoPermission", resourceCulture); }
        }

        public static string DeploymentServiceManager_NoPermissionAndLoggedOut {
            get { return ResourceManager.GetString("DeploymentServiceManager_NoPermissionAndLoggedOut", resourceCulture); }
        }

        public static string DeploymentServiceManager_ProblemOccurred {
            get { return ResourceManager.GetString("DeploymentServiceManager_ProblemOccurred", resourceCulture); }
        }

        public static string DeploymentServiceManager_ServerUnreachable {
            get { return ResourceManager.GetString("DeploymentServiceManager_ServerUnreachable", resourceCulture); }
        }

        public static string DeploymentServiceManager_TimedOut {
            get { return ResourceManager.GetString("DeploymentServiceManager_TimedOut", resourceCulture); }
        }

        public static string DeploymentServiceManager_TokenExpired {
            get { return ResourceManager.GetString("DeploymentServiceManager_TokenExpired", resourceCulture); }
        }

        public static string DeploymentSettingsViewInvalidServerAddress {
            get { return ResourceManager.GetString("DeploymentSettingsViewInvalidServerAddress", resourceCulture); }
        }

        public static string DeploymentSettingsViewInvalidServerPort {
            get { return ResourceManager.GetString("DeploymentSettingsViewInvalidServerPort", resourceCulture); }
        }

        public static string DeploymentSettingsViewModel_Server_Settings {
            get { return ResourceManager.GetString("DeploymentSettingsViewModel_Server_Settings", resourceCulture); }
        }

        public static string DeploymentSettings_Label {
            get { return ResourceManager.GetString("DeploymentSettings_Label", resourceCulture); }
        }

        public static string Deployment_Add_Group {
            get { return ResourceManager.GetString("Deployment_Add_Group", resourceCulture); }
        }

        public static string Deployment_Add_Version {
            get { return ResourceManager.GetString("Deployment_Add_Version", resourceCulture); }
        }

        public static string Deployment_Cancellation {
            get { return ResourceManager.GetString("Deployment_Cancellation", resourceCulture); }
        }

        public static string Deployment_Cannot_Add_Version_Not_Local {
            get { return ResourceManager.GetString("Deployment_Cannot_Add_Version_Not_Local", resourceCulture); }
        }

        public static string Deployment_Cannot_remove_a_package_version_that_is_already_deployed {
            get { return ResourceManager.GetString("Deployment_Cannot_remove_a_package_version_that_is_already_deployed", resourceCulture); }
        }

        public static string Deployment_Cannot_remove_the_following_package_versions_that_are_already_deployed {
            get { return ResourceManager.GetString("Deployment_Cannot_remove_the_following_package_versions_that_are_already_deployed", resourceCulture); }
        }

        public static string Deployment_Deploy {
            get { return ResourceManager.GetString("Deployment_Deploy", resourceCulture); }
        }

        public static string Deployment_Deploy_RemoveComputer_Label {
            get { return ResourceManager.GetString("Deployment_Deploy_RemoveComputer_Label", resourceCulture); }
        }

        public static string Deployment_Deploy_RemoveGroup_Label {
            get { return ResourceManager.GetString("Deployment_Deploy_RemoveGroup_Label", resourceCulture); }
        }

        public static string Deployment_ImportPackageFile_Busy {
            get { return ResourceManager.GetString("Deployment_ImportPackageFile_Busy", resourceCulture); }
        }

        public static string Deployment_ImportVersion_Failed_Bad_Request {
            get { return ResourceManager.GetString("Deployment_ImportVersion_Failed_Bad_Request", resourceCulture); }
        }

        public static string Deployment_ImportVersion_Failed_Conflict {
            get { return ResourceManager.GetString("Deployment_ImportVersion_Failed_Conflict", resourceCulture); }
        }

        public static string Deployment_Load_Computers {
            get { return ResourceManager.GetString("Deployment_Load_Computers", resourceCulture); }
        }

        public static string Deployment_Load_Versions {
            get { return ResourceManager.GetString("Deployment_Load_Versions", resourceCulture); }
        }

        public static string Deployment_OnlineStatus_Error_Label {
            get { return ResourceManager.GetString("Deployment_OnlineStatus_Error_Label", resourceCulture); }
        }

        public static string Deployment_OnlineStatus_NotResponding_Label {
            get { return ResourceManager.GetString("Deployment_OnlineStatus_NotResponding_Label", resourceCulture); }
        }

        public static string Deployment_OnlineStatus_PartiallyRunning_Label {
            get { return ResourceManager.GetString("Deployment_OnlineStatus_PartiallyRunning_Label", resourceCulture); }
        }

        public static string Deployment_Persist {
            get { return ResourceManager.GetString("Deployment_Persist", resourceCulture); }
        }

        public static string Deployment_Persisting_Changes {
            get { return ResourceManager.GetString("Deployment_Persisting_Changes", resourceCulture); }
        }

        public static string Deployment_Refreshing {
            get { return ResourceManager.GetString("Deployment_Refreshing", resourceCulture); }
        }

        public static string Deployment_Removing_Version {
            get { return ResourceManager.GetString("Deployment_Removing_Version", resourceCulture); }
        }

        public static string Deployment_Rename_Group {
            get { return ResourceManager.GetString("Deployment_Rename_Group", resourceCulture); }
        }

        public static string Deployment_Requesting_Deployment {
            get { return ResourceManager.GetString("Deployment_Requesting_Deployment", resourceCulture); }
        }

        public static string Deployment_Server {
            get { return ResourceManager.GetString("Deployment_Server", resourceCulture); }
        }

        public static string Deployment_The_requested_action_is_not_appropriate_to_this_occasion_or_database_is_corrupted {
            get { return ResourceManager.GetString("Deployment_The_requested_action_is_not_appropriate_to_this_occasion_or_database_is_corrupted", resourceCulture); }
        }

        public static string Deployment_Update_Device {
            get { return ResourceManager.GetString("Deployment_Update_Device", resourceCulture); }
        }

        public static string Deployment_Update_Group {
            get { return ResourceManager.GetString("Deployment_Update_Group", resourceCulture); }
        }

        public static string Deployment_Updating_Device {
            get { return ResourceManager.GetString("Deployment_Updating_Device", resourceCulture); }
        }

        public static string Deployment_Updating_Group {
            get { return ResourceManager.GetString("Deployment_Updating_Group", resourceCulture); }
        }

        public static string Deployment_Version_AddVersion_Label {
            get { return ResourceManager.GetString("Deployment_Version_AddVersion_Label", resourceCulture); }
        }

        public static string Deployment_Version_Compile_Cancel {
            get { return ResourceManager.GetString("Deployment_Version_Compile_Cancel", resourceCulture); }
        }

        public static string Deployment_Version_Compile_Error {
            get { return ResourceManager.GetString("Deployment_Version_Compile_Error", resourceCulture); }
        }

        public static string Deployment_Version_ImportVersion_Label {
            get { return ResourceManager.GetString("Deployment_Version_ImportVersion_Label", resourceCulture); }
        }

        public static string Deployment_Versions_currently_deployed {
            get { return ResourceManager.GetString("Deployment_Versions_currently_deployed", resourceCulture); }
        }

        public static string Deployment_item_updated_in_database {
            get { return ResourceManager.GetString("Deployment_item_updated_in_database", resourceCulture); }
        }

        public static string Description_Label {
            get { return ResourceManager.GetString("Description_Label", resourceCulture); }
        }

        public static string DirtyEditor_BusyMessage {
            get { return ResourceManager.GetString("DirtyEditor_BusyMessage", resourceCulture); }
        }

        public static string DirtyEntityReadError_Message {
            get { return ResourceManager.GetString("DirtyEntityReadError_Message", resourceCulture); }
        }

        public static string DiscardButton_Label {
            get { return ResourceManager.GetString("DiscardButton_Label", resourceCulture); }
        }

        public static string DropIndication_DragHint {
            get { return ResourceManager.GetString("DropIndication_DragHint", resourceCulture); }
        }

        public static string DropIndication_MoveToGroup {
            get { return ResourceManager.GetString("DropIndication_MoveToGroup", resourceCulture); }
        }

        public static string DropIndication_SelectedComputers {
            get { return ResourceManager.GetString("DropIndication_SelectedComputers", resourceCulture); }
        }

        public static string DropIndication_Ungroup {
            get { return ResourceManager.GetString("DropIndication_Ungroup", resourceCulture); }
        }

        public static string EntityDiscardChanges_BusyMessage {
            get { return ResourceManager.GetString("EntityDiscardChanges_BusyMessage", resourceCulture); }
        }

        public static string EntityDiscardChanges_ConfirmMessage {
            get { return ResourceManager.GetString("EntityDiscardChanges_ConfirmMessage", resourceCulture); }
        }

        public static string EntityDiscardChanges_Title {
            get { return ResourceManager.GetString("EntityDiscardChanges_Title", resourceCulture); }
        }

        public static string EntityReadError_Message {
            get { return ResourceManager.GetString("EntityReadError_Message", resourceCulture); }
        }

        public static string EntityViewModel_A_problem_occurred_while_creating_a_new_profile {
            get { return ResourceManager.GetString("EntityViewModel_A_problem_occurred_while_creating_a_new_profile", resourceCulture); }
        }

        public static string EntityViewModel_Would_you_like_to_create_profile {
            get { return ResourceManager.GetString("EntityViewModel_Would_you_like_to_create_profile", resourceCulture); }
        }

        public static string Entity_SetPassword_Title {
            get { return ResourceManager.GetString("Entity_SetPassword_Title", resourceCulture); }
        }

        public static string EquipGen_Label {
            get { return ResourceManager.GetString("EquipGen_Label", resourceCulture); }
        }

        public static string EquipmentEditor_Label {
            get { return ResourceManager.GetString("EquipmentEditor_Label", resourceCulture); }
        }

        public static string ExternalChangeDetected_DirtyPrompt {
            get { return ResourceManager.GetString("ExternalChangeDetected_DirtyPrompt", resourceCulture); }
        }

        public static string ExternalChangeDetected_Text {
            get { return ResourceManager.GetString("ExternalChangeDetected_Text", resourceCulture); }
        }

        public static string ExternalChangeDetected_Title {
            get { return ResourceManager.GetString("ExternalChangeDetected_Title", resourceCulture); }
        }

        public static string FindAndReplace_Title {
            get { return ResourceManager.GetString("FindAndReplace_Title", resourceCulture); }
        }

        public static string ForceDeployConfirmation {
            get { return ResourceManager.GetString("ForceDeployConfirmation", resourceCulture); }
        }

        public static string GotoErrorDialogPage_ErrorMessage {
            get { return ResourceManager.GetString("GotoErrorDialogPage_ErrorMessage", resourceCulture); }
        }

        public static string GotoErrorDialog_ErrorMessage {
            get { return ResourceManager.GetString("GotoErrorDialog_ErrorMessage", resourceCulture); }
        }

        public static string GotoErrorDialog_Title {
            get { return ResourceManager.GetString("GotoErrorDialog_Title", resourceCulture); }
        }

        public static string Group {
            get { return ResourceManager.GetString("Group", resourceCulture); }
        }

        public static string GroupNameValidationFailureMessage {
            get { return ResourceManager.GetString("GroupNameValidationFailureMessage", resourceCulture); }
        }

        public static string GroupRenameConfirmBusy {
            get { return ResourceManager.GetString("GroupRenameConfirmBusy", resourceCulture); }
        }

        public static string GroupRenameConfirmText {
            get { return ResourceManager.GetString("GroupRenameConfirmText", resourceCulture); }
        }

        public static string GroupRenameConfirmTitle {
            get { return ResourceManager.GetString("GroupRenameConfirmTitle", resourceCulture); }
        }

        public static string Home_Label {
            get { return ResourceManager.GetString("Home_Label", resourceCulture); }
        }

        public static string ImportButton_Label {
            get { return ResourceManager.GetString("ImportButton_Label", resourceCulture); }
        }

        public static string IndustrialGraphicInvalidNameError_InvalidCharacters {
            get { return ResourceManager.GetString("IndustrialGraphicInvalidNameError_InvalidCharacters", resourceCulture); }
        }

        public static string IndustrialGraphicInvalidNameError_InvalidLeadingCharacter {
            get { return ResourceManager.GetString("IndustrialGraphicInvalidNameError_InvalidLeadingCharacter", resourceCulture); }
        }

        public static string IndustrialGraphicInvalidNameError_MatchesReservedWord {
            get { return ResourceManager.GetString("IndustrialGraphicInvalidNameError_MatchesReservedWord", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuInvalidNameError_InvalidCharacters {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuInvalidNameError_InvalidCharacters", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuReadError_Message {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuReadError_Message", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneErrorMessage_PageUnavailable {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneErrorMessage_PageUnavailable", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneInstructions_BranchSelected {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneInstructions_BranchSelected", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnassigned {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnassigned", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnavailable {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnavailable", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuTargetPagePaneInstructions_SelectSingleItem {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuTargetPagePaneInstructions_SelectSingleItem", resourceCulture); }
        }

        public static string IndustrialGraphicsMenuViewModel_IndustrialGraphics_Menu {
            get { return ResourceManager.GetString("IndustrialGraphicsMenuViewModel_IndustrialGraphics_Menu", resourceCulture); }
        }

        public static string IndustrialGraphicsMenu_NewBranchName {
            get { return ResourceManager.GetString("IndustrialGraphicsMenu_NewBranchName", resourceCulture); }
        }

        public static string IndustrialGraphicsMenu_NewItemName {
            get { return ResourceManager.GetString("IndustrialGraphicsMenu_NewItemName", resourceCulture); }
        }

        public static string InvalidNameError_ContainsNoLetter {
            get { return ResourceManager.GetString("InvalidNameError_ContainsNoLetter", resourceCulture); }
        }

        public static string InvalidNameError_Empty {
            get { return ResourceManager.GetString("InvalidNameError_Empty", resourceCulture); }
        }

        public static string InvalidNameError_MatchesReservedWord {
            get { return ResourceManager.GetString("InvalidNameError_MatchesReservedWord", resourceCulture); }
        }

        public static string InvalidNameError_NotUnique {
            get { return ResourceManager.GetString("InvalidNameError_NotUnique", resourceCulture); }
        }

        public static string InvalidNameError_TooLong {
            get { return ResourceManager.GetString("InvalidNameError_TooLong", resourceCulture); }
        }

        public static string InvalidUsernamePassword {
            get { return ResourceManager.GetString("InvalidUsernamePassword", resourceCulture); }
        }

        public static string LinkProjectTree_BusyMessage {
            get { return ResourceManager.GetString("LinkProjectTree_BusyMessage", resourceCulture); }
        }

        public static string LinkProjectTree_Error {
            get { return ResourceManager.GetString("LinkProjectTree_Error", resourceCulture); }
        }

        public static string LinkProjectTree_Title {
            get { return ResourceManager.GetString("LinkProjectTree_Title", resourceCulture); }
        }

        public static string Local_Label {
            get { return ResourceManager.GetString("Local_Label", resourceCulture); }
        }

        public static string Login {
            get { return ResourceManager.GetString("Login", resourceCulture); }
        }

        public static string LoginDialog_BusyMessage {
            get { return ResourceManager.GetString("LoginDialog_BusyMessage", resourceCulture); }
        }

        public static string LoginDialog_Title {
            get { return ResourceManager.GetString("LoginDialog_Title", resourceCulture); }
        }

        public static string LogsFolder_Label {
            get { return ResourceManager.GetString("LogsFolder_Label", resourceCulture); }
        }

        public static string MelnovoConnect_FailedToSignIn_ErrorMessage {
            get { return ResourceManager.GetString("MelnovoConnect_FailedToSignIn_ErrorMessage", resourceCulture); }
        }

        public static string MelnovoConnect_FailedToSignOut_ErrorMessage {
            get { return ResourceManager.GetString("MelnovoConnect_FailedToSignOut_ErrorMessage", resourceCulture); }
        }

        public static string MelnovoConnect_NoAccount_Label {
            get { return ResourceManager.GetString("MelnovoConnect_NoAccount_Label", resourceCulture); }
        }

        public static string MelnovoConnect_SignIn_Title {
            get { return ResourceManager.GetString("MelnovoConnect_SignIn_Title", resourceCulture); }
        }

        public static string MelnovoConnect_SignOut_Title {
            get { return ResourceManager.GetString("MelnovoConnect_SignOut_Title", resourceCulture); }
        }

        public static string MelnovoConnect_UnknownException_SignIn_ErrorMessage {
            get { return ResourceManager.GetString("MelnovoConnect_UnknownException_SignIn_ErrorMessage", resourceCulture); }
        }

        public static string MelnovoConnect_UnknownException_SignOut_ErrorMessage {
            get { return ResourceManager.GetString("MelnovoConnect_UnknownException_SignOut_ErrorMessage", resourceCulture); }
        }

        public static string MultiCellSelect_MaxRows_Message {
            get { return ResourceManager.GetString("MultiCellSelect_MaxRows_Message", resourceCulture); }
        }

        public static string MultiCellSelect_Title {
            get { return ResourceManager.GetString("MultiCellSelect_Title", resourceCulture); }
        }

        public static string MultiRowSelect_MaxRows_Message {
            get { return ResourceManager.GetString("MultiRowSelect_MaxRows_Message", resourceCulture); }
        }

        public static string MultiRowSelect_Title {
            get { return ResourceManager.GetString("MultiRowSelect_Title", resourceCulture); }
        }

        public static string NewDevice_Label {
            get { return ResourceManager.GetString("NewDevice_Label", resourceCulture); }
        }

        public static string NewIndustrialGraphicsPage_Label {
            get { return ResourceManager.GetString("NewIndustrialGraphicsPage_Label", resourceCulture); }
        }

        public static string NewLibrary_Label {
            get { return ResourceManager.GetString("NewLibrary_Label", resourceCulture); }
        }

        public static string NewPageDialog_CreatingPage_Message {
            get { return ResourceManager.GetString("NewPageDialog_CreatingPage_Message", resourceCulture); }
        }

        public static string NewSymbolDialog_CreatingSymbol_Message {
            get { return ResourceManager.GetString("NewSymbolDialog_CreatingSymbol_Message", resourceCulture); }
        }

        public static string NewSymbolDialog_Title {
            get { return ResourceManager.GetString("NewSymbolDialog_Title", resourceCulture); }
        }

        public static string NoButton_Label {
            get { return ResourceManager.GetString("NoButton_Label", resourceCulture); }
        }

        public static string None_Label {
            get { return ResourceManager.GetString("None_Label", resourceCulture); }
        }

        public static string NotCompiled {
            get { return ResourceManager.GetString("NotCompiled", resourceCulture); }
        }

        public static string NotCompiled_W_Format {
            get { return ResourceManager.GetString("NotCompiled_W_Format", resourceCulture); }
        }

        public static string OK_Label {
            get { return ResourceManager.GetString("OK_Label", resourceCulture); }
        }

        public static string OkButton_Label {
            get { return ResourceManager.GetString("OkButton_Label", resourceCulture); }
        }

        public static string Pack_GraphicsBuildOpenPageMessage {
            get { return ResourceManager.GetString("Pack_GraphicsBuildOpenPageMessage", resourceCulture); }
        }

        public static string PackageDialogMessage {
            get { return ResourceManager.GetString("PackageDialogMessage", resourceCulture); }
        }

        public static string PackageDialogTitle {
            get { return ResourceManager.GetString("PackageDialogTitle", resourceCulture); }
        }

        public static string PowerSCADAEngineeringEnvironment_Label {
            get { return ResourceManager.GetString("PowerSCADAEngineeringEnvironment_Label", resourceCulture); }
        }

        public static string PowerSCADA_AboutBox_Label {
            get { return ResourceManager.GetString("PowerSCADA_AboutBox_Label", resourceCulture); }
        }

        public static string PowerSCADA_ComputerProfiles_Select_ErrorMessage {
            get { return ResourceManager.GetString("PowerSCADA_ComputerProfiles_Select_ErrorMessage", resourceCulture); }
        }

        public static string PowerSCADA_DeviceProfileEditor_Label {
            get { return ResourceManager.GetString("PowerSCADA_DeviceProfileEditor_Label", resourceCulture); }
        }

        public static string PowerSCADA_IODeviceManager_Label {
            get { return ResourceManager.GetString("PowerSCADA_IODeviceManager_Label", resourceCulture); }
        }

        public static string PreparingForCompilation_BusyMessage {
            get { return ResourceManager.GetString("PreparingForCompilation_BusyMessage", resourceCulture); }
        }

        public static string PreparingForFindAndReplace_BusyMessage {
            get { return ResourceManager.GetString("PreparingForFindAndReplace_BusyMessage", resourceCulture); }
        }

        public static string PreparingToRun_BusyMessage {
            get { return ResourceManager.GetString("PreparingToRun_BusyMessage", resourceCulture); }
        }

        public static string ProfileWizard_Label {
            get { return ResourceManager.GetString("ProfileWizard_Label", resourceCulture); }
        }

        public static string Profiles_Label {
            get { return ResourceManager.GetString("Profiles_Label", resourceCulture); }
        }

        public static string Profiles_Select_ErrorMessage {
            get { return ResourceManager.GetString("Profiles_Select_ErrorMessage", resourceCulture); }
        }

        public static string Project_Analyze_ErrorMessage {
            get { return ResourceManager.GetString("Project_Analyze_ErrorMessage", resourceCulture); }
        }

        public static string Project_Analyze_Label {
            get { return ResourceManager.GetString("Project_Analyze_Label", resourceCulture); }
        }

        public static string Project_AsbDeploymentPreparation_Error {
            get { return ResourceManager.GetString("Project_AsbDeploymentPreparation_Error", resourceCulture); }
        }

        public static string Project_SetActive_BusyMessage {
            get { return ResourceManager.GetString("Project_SetActive_BusyMessage", resourceCulture); }
        }

        public static string Project_SetActive_Label {
            get { return ResourceManager.GetString("Project_SetActive_Label", resourceCulture); }
        }

        public static string Projects_CSVFileType {
            get { return ResourceManager.GetString("Projects_CSVFileType", resourceCulture); }
        }

        public static string Projects_Export_BusyMessage {
            get { return ResourceManager.GetString("Projects_Export_BusyMessage", resourceCulture); }
        }

        public static string Projects_Export_ErrorMessage {
            get { return ResourceManager.GetString("Projects_Export_ErrorMessage", resourceCulture); }
        }

        public static string Projects_Export_FileOpenDialogTitle {
            get { return ResourceManager.GetString("Projects_Export_FileOpenDialogTitle", resourceCulture); }
        }

        public static string Projects_Export_Title {
            get { return ResourceManager.GetString("Projects_Export_Title", resourceCulture); }
        }

        public static string Projects_Import_BusyMessage {
            get { return ResourceManager.GetString("Projects_Import_BusyMessage", resourceCulture); }
        }

        public static string Projects_Import_ConfirmMessage {
            get { return ResourceManager.GetString("Projects_Import_ConfirmMessage", resourceCulture); }
        }

        public static string Projects_Import_ErrorMessage {
            get { return ResourceManager.GetString("Projects_Import_ErrorMessage", resourceCulture); }
        }

        public static string Projects_Import_FileOpenDialogTitle {
            get { return ResourceManager.GetString("Projects_Import_FileOpenDialogTitle", resourceCulture); }
        }

        public static string Projects_Import_Title {
            get { return ResourceManager.GetString("Projects_Import_Title", resourceCulture); }
        }

        public static string PropertyGrid_NoSelectedItems_Label {
            get { return ResourceManager.GetString("PropertyGrid_NoSelectedItems_Label", resourceCulture); }
        }

        public static string PropertyGrid_NoSelectedPages_Label {
            get { return ResourceManager.GetString("PropertyGrid_NoSelectedPages_Label", resourceCulture); }
        }

        public static string RemoveAllPackagesMessage {
            get { return ResourceManager.GetString("RemoveAllPackagesMessage", resourceCulture); }
        }

        public static string RemoveButton_Label_UpperCase {
            get { return ResourceManager.GetString("RemoveButton_Label_UpperCase", resourceCulture); }
        }

        public static string RemoveComputerConfirmBusy {
            get { return ResourceManager.GetString("RemoveComputerConfirmBusy", resourceCulture); }
        }

        public static string RemoveComputerDialogMessage {
            get { return ResourceManager.GetString("RemoveComputerDialogMessage", resourceCulture); }
        }

        public static string RemoveComputerDialogTitle {
            get { return ResourceManager.GetString("RemoveComputerDialogTitle", resourceCulture); }
        }

        public static string RemoveGroupConfirmBusy {
            get { return ResourceManager.GetString("RemoveGroupConfirmBusy", resourceCulture); }
        }

        public static string RemoveGroupDialogMessage {
            get { return ResourceManager.GetString("RemoveGroupDialogMessage", resourceCulture); }
        }

        public static string RemoveGroupDialogTitle {
            get { return ResourceManager.GetString("RemoveGroupDialogTitle", resourceCulture); }
        }

        public static string RemovePackageMessage {
            get { return ResourceManager.GetString("RemovePackageMessage", resourceCulture); }
        }

        public static string RemoveProjectLink_BusyMessage {
            get { return ResourceManager.GetString("RemoveProjectLink_BusyMessage", resourceCulture); }
        }

        public static string RemoveProjectLink_Confirmation {
            get { return ResourceManager.GetString("RemoveProjectLink_Confirmation", resourceCulture); }
        }

        public static string RemoveProjectLink_Title {
            get { return ResourceManager.GetString("RemoveProjectLink_Title", resourceCulture); }
        }

        public static string RemoveProject_BusyMessage {
            get { return ResourceManager.GetString("RemoveProject_BusyMessage", resourceCulture); }
        }

        public static string RemoveProject_Confirmation {
            get { return ResourceManager.GetString("RemoveProject_Confirmation", resourceCulture); }
        }

        public static string RemoveProject_Title {
            get { return ResourceManager.GetString("RemoveProject_Title", resourceCulture); }
        }

        public static string RemoveVersionTitle {
            get { return ResourceManager.GetString("RemoveVersionTitle", resourceCulture); }
        }

        public static string RemoveVersionsTitle {
            get { return ResourceManager.GetString("RemoveVersionsTitle", resourceCulture); }
        }

        public static string RenameIndustrialPage_BusyMessage {
            get { return ResourceManager.GetString("RenameIndustrialPage_BusyMessage", resourceCulture); }
        }

        public static string RenameIndustrialPage_MenuConfigErrorMessage {
            get { return ResourceManager.GetString("RenameIndustrialPage_MenuConfigErrorMessage", resourceCulture); }
        }

        public static string RenameIndustrialPage_Title {
            get { return ResourceManager.GetString("RenameIndustrialPage_Title", resourceCulture); }
        }

        public static string RenameLibrary_Label {
            get { return ResourceManager.GetString("RenameLibrary_Label", resourceCulture); }
        }

        public static string RenamePage_EditorOpen_Message {
            get { return ResourceManager.GetString("RenamePage_EditorOpen_Message", resourceCulture); }
        }

        public static string RenamePage_Title {
            get { return ResourceManager.GetString("RenamePage_Title", resourceCulture); }
        }

        public static string RenameSymbol_EditorOpen_Message {
            get { return ResourceManager.GetString("RenameSymbol_EditorOpen_Message", resourceCulture); }
        }

        public static string RenameSymbol_Label {
            get { return ResourceManager.GetString("RenameSymbol_Label", resourceCulture); }
        }

        public static string RenameSymbol_Title {
            get { return ResourceManager.GetString("RenameSymbol_Title", resourceCulture); }
        }

        public static string Rename_Label {
            get { return ResourceManager.GetString("Rename_Label", resourceCulture); }
        }

        public static string ReservedWords {
            get { return ResourceManager.GetString("ReservedWords", resourceCulture); }
        }

        public static string ResolutionEditBox_Pixels {
            get { return ResourceManager.GetString("ResolutionEditBox_Pixels", resourceCulture); }
        }

        public static string ResolutionEditBox_Separator {
            get { return ResourceManager.GetString("ResolutionEditBox_Separator", resourceCulture); }
        }

        public static string Retry_Label {
            get { return ResourceManager.GetString("Retry_Label", resourceCulture); }
        }

        public static string Run_Title {
            get { return ResourceManager.GetString("Run_Title", resourceCulture); }
        }

        public static string RuntimeManager_Label {
            get { return ResourceManager.GetString("RuntimeManager_Label", resourceCulture); }
        }

        public static string SaveGraphicsChangesDialog_BusyMessage {
            get { return ResourceManager.GetString("SaveGraphicsChangesDialog_BusyMessage", resourceCulture); }
        }

        public static string SaveGraphicsChangesDialog_DiscardAll_Label {
            get { return ResourceManager.GetString("SaveGraphicsChangesDialog_DiscardAll_Label", resourceCulture); }
        }

        public static string SaveGraphicsChangesDialog_ErrorMessage {
            get { return ResourceManager.GetString("SaveGraphicsChangesDialog_ErrorMessage", resourceCulture); }
        }

        public static string SaveGraphicsChangesDialog_SaveAll_Label {
            get { return ResourceManager.GetString("SaveGraphicsChangesDialog_SaveAll_Label", resourceCulture); }
        }

        public static string SaveGraphicsChangesDialog_Save_Label {
            get { return ResourceManager.GetString("SaveGraphicsChangesDialog_Save_Label", resourceCulture); }
        }

        public static string Save_BusyMessage {
            get { return ResourceManager.GetString("Save_BusyMessage", resourceCulture); }
        }

        public static string Save_Label {
            get { return ResourceManager.GetString("Save_Label", resourceCulture); }
        }

        public static string ScreenInvalidNameError_InvalidCharacters {
            get { return ResourceManager.GetString("ScreenInvalidNameError_InvalidCharacters", resourceCulture); }
        }

        public static string ScreenInvalidNameError_InvalidLeadingCharacter {
            get { return ResourceManager.GetString("ScreenInvalidNameError_InvalidLeadingCharacter", resourceCulture); }
        }

        public static string ScreenProfile_DefaultScreenName {
            get { return ResourceManager.GetString("ScreenProfile_DefaultScreenName", resourceCulture); }
        }

        public static string ScreenProfile_NewScreenName {
            get { return ResourceManager.GetString("ScreenProfile_NewScreenName", resourceCulture); }
        }

        public static string ScreenProfilesLoadError_Message {
            get { return ResourceManager.GetString("ScreenProfilesLoadError_Message", resourceCulture); }
        }

        public static string ScreenProfilesLoadError_Title {
            get { return ResourceManager.GetString("ScreenProfilesLoadError_Title", resourceCulture); }
        }

        public static string StylesConfiguration_EditorTitle {
            get { return ResourceManager.GetString("StylesConfiguration_EditorTitle", resourceCulture); }
        }

        public static string Titlebar_SystemMenu_Tooltip {
            get { return ResourceManager.GetString("Titlebar_SystemMenu_Tooltip", resourceCulture); }
        }

        public static string TopologyError_Label {
            get { return ResourceManager.GetString("TopologyError_Label", resourceCulture); }
        }

        public static string TopologyError_Link {
            get { return ResourceManager.GetString("TopologyError_Link", resourceCulture); }
        }

        public static string TopologyError_NoComputer_Label {
            get { return ResourceManager.GetString("TopologyError_NoComputer_Label", resourceCulture); }
        }

        public static string TopologyError_NoNetworkAddressComputer_Label {
            get { return ResourceManager.GetString("TopologyError_NoNetworkAddressComputer_Label", resourceCulture); }
        }

        public static string TopologyError_NoServerNetworkAddress_Label {
            get { return ResourceManager.GetString("TopologyError_NoServerNetworkAddress_Label", resourceCulture); }
        }

        public static string Topology_NoComputerSpecified_Error_Link {
            get { return ResourceManager.GetString("Topology_NoComputerSpecified_Error_Link", resourceCulture); }
        }

        public static string Topology_NoComputer_Error_Link {
            get { return ResourceManager.GetString("Topology_NoComputer_Error_Link", resourceCulture); }
        }

        public static string TorlerenEngineeringEnvironment_Label {
            get { return ResourceManager.GetString("TorlerenEngineeringEnvironment_Label", resourceCulture); }
        }

        public static string UnlinkProjectTree_BusyMessage {
            get { return ResourceManager.GetString("UnlinkProjectTree_BusyMessage", resourceCulture); }
        }

        public static string UnlinkProjectTree_Confirmation {
            get { return ResourceManager.GetString("UnlinkProjectTree_Confirmation", resourceCulture); }
        }

        public static string UnlinkProjectTree_Title {
            get { return ResourceManager.GetString("UnlinkProjectTree_Title", resourceCulture); }
        }

        public static string Update_ButtonText {
            get { return ResourceManager.GetString("Update_ButtonText", resourceCulture); }
        }

        public static string UploadDialog_BusyMessage {
            get { return ResourceManager.GetString("UploadDialog_BusyMessage", resourceCulture); }
        }

        public static string UploadToCloudDialog_AbortUpload_Header {
            get { return ResourceManager.GetString("UploadToCloudDialog_AbortUpload_Header", resourceCulture); }
        }

        public static string UploadToCloudDialog_AbortUpload_MessageText {
            get { return ResourceManager.GetString("UploadToCloudDialog_AbortUpload_MessageText", resourceCulture); }
        }

        public static string UploadToCloudDialog_Cancelled_MessageText {
            get { return ResourceManager.GetString("UploadToCloudDialog_Cancelled_MessageText", resourceCulture); }
        }

        public static string UploadToCloudDialog_Completed_Label {
            get { return ResourceManager.GetString("UploadToCloudDialog_Completed_Label", resourceCulture); }
        }

        public static string UploadToCloudDialog_ConfirmationText {
            get { return ResourceManager.GetString("UploadToCloudDialog_ConfirmationText", resourceCulture); }
        }

        public static string UploadToCloudDialog_ConflictError_Header {
            get { return ResourceManager.GetString("UploadToCloudDialog_ConflictError_Header", resourceCulture); }
        }

        public static string UploadToCloudDialog_ConflictError_Text {
            get { return ResourceManager.GetString("UploadToCloudDialog_ConflictError_Text", resourceCulture); }
        }

        public static string UploadToCloudDialog_EstimatedTime_Label {
            get { return ResourceManager.GetString("UploadToCloudDialog_EstimatedTime_Label", resourceCulture); }
        }

        public static string UploadToCloudDialog_Exit_Header {
            get { return ResourceManager.GetString("UploadToCloudDialog_Exit_Header", resourceCulture); }
        }

        public static string UploadToCloudDialog_Exit_Text {
            get { return ResourceManager.GetString("UploadToCloudDialog_Exit_Text", resourceCulture); }
        }

        public static string UploadToCloudDialog_FailedToStartUploader_MessageText {
            get { return ResourceManager.GetString("UploadToCloudDialog_FailedToStartUploader_MessageText", resourceCulture); }
        }

        public static string UploadToCloudDialog_Failed_Header {
            get { return ResourceManager.GetString("UploadToCloudDialog_Failed_Header", resourceCulture); }
        }

        public static string UploadToCloudDialog_Failed_MessageText {
            get { return ResourceManager.GetString("UploadToCloudDialog_Failed_MessageText", resourceCulture); }
        }

        public static string UploadToCloudDialog_NetworkError_Text {
            get { return ResourceManager.GetString("UploadToCloudDialog_NetworkError_Text", resourceCulture); }
        }

        public static string UploadToCloudDialog_NoDataToUpload_MessageText {
            get { return ResourceManager.GetString("UploadToCloudDialog_NoDataToUpload_MessageText", resourceCulture); }
        }

        public static string UploadToCloudDialog_PrepareFailed_FileAccessError_MessageText {
            get { return ResourceManager.GetString("UploadToCloudDialog_PrepareFailed_FileAccessError_MessageText", resourceCulture); }
        }

        public static string UploadToCloudDialog_PrepareFailed_Header {
            get { return ResourceManager.GetString("UploadToCloudDialog_PrepareFailed_Header", resourceCulture); }
        }

        public static string UploadToCloudDialog_PrepareFailed_UnknownError_MessageText {
            get { return ResourceManager.GetString("UploadToCloudDialog_PrepareFailed_UnknownError_MessageText", resourceCulture); }
        }

        public static string UploadToCloudDialog_Preparing_Label {
            get { return ResourceManager.GetString("UploadToCloudDialog_Preparing_Label", resourceCulture); }
        }

        public static string UploadToCloudDialog_Success_Header {
            get { return ResourceManager.GetString("UploadToCloudDialog_Success_Header", resourceCulture); }
        }

        public static string UploadToCloudDialog_Success_Text {
            get { return ResourceManager.GetString("UploadToCloudDialog_Success_Text", resourceCulture); }
        }

        public static string UploadToCloudDialog_Title {
            get { return ResourceManager.GetString("UploadToCloudDialog_Title", resourceCulture); }
        }

        public static string UploadToCloudDialog_Uploading_Label {
            get { return ResourceManager.GetString("UploadToCloudDialog_Uploading_Label", resourceCulture); }
        }

        public static string UploadToCloud_StatusText_Completed {
            get { return ResourceManager.GetString("UploadToCloud_StatusText_Completed", resourceCulture); }
        }

        public static string UploadToCloud_StatusText_InProgress {
            get { return ResourceManager.GetString("UploadToCloud_StatusText_InProgress", resourceCulture); }
        }

        public static string UploadToCloud_StatusText_Interrupted {
            get { return ResourceManager.GetString("UploadToCloud_StatusText_Interrupted", resourceCulture); }
        }

        public static string YesButton_Label {
            get { return ResourceManager.GetString("YesButton_Label", resourceCulture); }
        }
    }
}
