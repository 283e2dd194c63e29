/*
 * Declares a dual COM interface through which COM clients, early-bound or late-bound, open login,
 * user-registration, user-directory and document-editor dialogs and get or set the interface
 * theme. Each Show method takes its inputs as parameters and returns only a bool or int. Edited
 * values come back through separate parameterless getters grouped under nearby dispatch IDs. No
 * method declares out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenvitor.Interop
{
    /// <summary>
    /// The fixed Guid is the interface ID COM clients bind to. Dual means callers can use either
    /// the vtable, which follows declaration order, or IDispatch by DispId. Reordering members, or
    /// changing the Guid or any DispId, breaks existing compiled or scripted clients.
    /// </summary>
    [ComVisible(true)]
    [Guid("A0385BA1-5AE5-48F6-9379-A931EC70ADD7")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IModuleLauncher
    {
        /// <summary>
        /// DispIds are grouped by feature, leaving unused gaps such as 3–9 and 14–17, so new
        /// members can be added within a group without renumbering.
        /// </summary>
        [DispId(1)]
        bool Ping();

        [DispId(2)]
        string GetVersion();

        [DispId(10)]
        bool ShowClassicLogin(string companyName, string backgroundImagePath, string lastUser);

        /// <summary>
        /// These getters take no arguments, so the login values they return are whatever state the
        /// implementing object holds.
        /// </summary>
        [DispId(11)]
        string GetLoginUser();

        [DispId(12)]
        string GetLoginPassword();

        [DispId(13)]
        string GetLoginWorkDate();

        /// <summary>
        /// As a dual interface, parameters use automation types: string marshals as BSTR, bool as
        /// VARIANT_BOOL and C# long as a 64-bit integer. Each list arrives as one string next to
        /// the id selected from it.
        /// </summary>
        [DispId(20)]
        int ShowUserRegistration(
            string companyName,
            long userId,
            string fullName,
            string loginName,
            string initialPassword,
            string phone,
            string supervisorCode,
            long profileId,
            string profilesData,
            int levelId,
            int accessMode,
            bool usesPos,
            bool endSessionAtPosExit,
            bool canOpenDrawer,
            double maxDiscount,
            long warehouseId,
            string warehousesData,
            long tillTypeId,
            string tillTypesData,
            long commissionAccountId,
            string commissionAccountsData,
            string email,
            string emailProvider,
            bool oauthActive,
            bool connectOAuthAfterSave,
            int maxLevel,
            int maxAccess,
            bool readOnly);

        /// <summary>
        /// Results 21 to 38 mirror the editable inputs of ShowUserRegistration, but there are no
        /// getters for userId, profilesData, warehousesData, tillTypesData, commissionAccountsData,
        /// oauthActive, maxLevel, maxAccess or readOnly.
        /// </summary>
        [DispId(21)]
        string GetUserRegistrationFullName();

        [DispId(22)]
        string GetUserRegistrationLoginName();

        [DispId(23)]
        string GetUserRegistrationInitialPassword();

        [DispId(24)]
        string GetUserRegistrationPhone();

        [DispId(25)]
        string GetUserRegistrationSupervisorCode();

        [DispId(26)]
        long GetUserRegistrationProfileId();

        [DispId(27)]
        int GetUserRegistrationLevelId();

        [DispId(28)]
        int GetUserRegistrationAccessMode();

        [DispId(29)]
        bool GetUserRegistrationUsesPos();

        [DispId(30)]
        bool GetUserRegistrationEndSessionAtPosExit();

        [DispId(31)]
        bool GetUserRegistrationCanOpenDrawer();

        [DispId(32)]
        double GetUserRegistrationMaxDiscount();

        [DispId(33)]
        long GetUserRegistrationWarehouseId();

        [DispId(34)]
        long GetUserRegistrationTillTypeId();

        [DispId(35)]
        long GetUserRegistrationCommissionAccountId();

        [DispId(36)]
        string GetUserRegistrationEmail();

        [DispId(37)]
        string GetUserRegistrationEmailProvider();

        [DispId(38)]
        bool GetUserRegistrationConnectOAuthAfterSave();

        /// <summary>
        /// SetUserInterfaceTheme and GetUserInterfaceTheme are the only members that change and
        /// read a setting without opening a dialog.
        /// </summary>
        [DispId(39)]
        bool SetUserInterfaceTheme(string themeName);

        [DispId(40)]
        string GetUserInterfaceTheme();

        [DispId(41)]
        int ShowUserDirectory(
            string companyName,
            string usersData,
            bool canCreate,
            bool canEdit,
            bool canManageProfiles);

        [DispId(42)]
        long GetUserDirectorySelectedUserId();

        [DispId(50)]
        int ShowDocumentEditor(
            string companyName,
            string connectionString,
            long userId,
            long userLevel,
            long defaultWarehouseId,
            string workDateIso);

        /// <summary>
        /// This getter carries no parameters, so it can only report state held by the implementing
        /// object.
        /// </summary>
        [DispId(51)]
        long GetDocumentEditorSavedDocumentId();
    }
}
