/*
 * Exposes dialogs to COM callers under a fixed ProgId and class GUID, with calls going through
 * IModuleLauncher. Each Show method resets its result fields, opens a modal form, stores what the
 * form returns in instance fields and returns a status or action code. The caller then reads the
 * details with the matching Get methods on the same instance, so results last only until the next
 * Show call of that kind. The light or dark theme is kept in one field, passed to every form as a
 * dark flag and read back from the registration and directory forms after they close.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Zenvitor.Interop.Contracts;
using Zenvitor.Interop.UI;

namespace Zenvitor.Interop
{
    [ComVisible(true)]
    [Guid("ECB6F8AB-1731-4B72-BFF5-14025AAD53BF")]
    [ProgId(ProgId)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IModuleLauncher))]
    public sealed class ModuleLauncher : IModuleLauncher
    {
        public const string ProgId = "Zenvitor.Interop.ModuleLauncher";

        /// <summary>
        /// Login results of the last ShowClassicLogin call; they stay empty when that dialog was
        /// cancelled.
        /// </summary>
        private string loginUser = string.Empty;
        private string loginPassword = string.Empty;
        private string loginWorkDate = string.Empty;
        /// <summary>
        /// Holds the values sent into the registration form and, after it closes, the form's
        /// result; starts as a new instance so the getters have an object to read before any dialog
        /// is shown.
        /// </summary>
        private UserRegistrationData userRegistration = new UserRegistrationData();
        /// <summary>
        /// Only 'light' or 'dark' are accepted by SetUserInterfaceTheme; forms receive true only
        /// for 'dark', compared ignoring case.
        /// </summary>
        private string interfaceTheme = "light";
        private long userDirectorySelectedUserId;

        public bool Ping()
        {
            return true;
        }

        public string GetVersion()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? version.ToString(4) : "0.0.0.0";
        }

        public bool ShowClassicLogin(
            string companyName,
            string backgroundImagePath,
            string lastUser)
        {
            // Cleared first so a cancelled dialog leaves no values from an earlier login.
            loginUser = string.Empty;
            loginPassword = string.Empty;
            loginWorkDate = string.Empty;

            using (ClassicLoginForm form = new ClassicLoginForm(companyName, backgroundImagePath, lastUser))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                loginUser = form.LoginUser;
                loginPassword = form.LoginPassword;
                // The work date is returned as yyyy-MM-dd in the invariant culture, the same
                // pattern ShowDocumentEditor parses.
                loginWorkDate = form.WorkDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return true;
            }
        }

        public string GetLoginUser()
        {
            return loginUser;
        }

        public string GetLoginPassword()
        {
            return loginPassword;
        }

        public string GetLoginWorkDate()
        {
            return loginWorkDate;
        }

        public int ShowUserRegistration(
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
            bool readOnly)
        {
            // Null strings become empty and a blank email provider defaults to GOOGLE before the
            // form sees the data; the returned code is whatever action the form reports.
            userRegistration = new UserRegistrationData
            {
                UserId = userId,
                FullName = fullName ?? string.Empty,
                LoginName = loginName ?? string.Empty,
                InitialPassword = initialPassword ?? string.Empty,
                Phone = phone ?? string.Empty,
                SupervisorCode = supervisorCode ?? string.Empty,
                ProfileId = profileId,
                LevelId = levelId,
                AccessMode = accessMode,
                UsesPos = usesPos,
                EndSessionAtPosExit = endSessionAtPosExit,
                CanOpenDrawer = canOpenDrawer,
                MaxDiscount = maxDiscount,
                WarehouseId = warehouseId,
                TillTypeId = tillTypeId,
                CommissionAccountId = commissionAccountId,
                Email = email ?? string.Empty,
                EmailProvider = string.IsNullOrWhiteSpace(emailProvider) ? "GOOGLE" : emailProvider,
                OAuthActive = oauthActive,
                ConnectOAuthAfterSave = connectOAuthAfterSave
            };

            using (UserRegistrationForm form = new UserRegistrationForm(
                companyName,
                userRegistration,
                profilesData,
                warehousesData,
                tillTypesData,
                commissionAccountsData,
                maxLevel,
                maxAccess,
                readOnly,
                string.Equals(interfaceTheme, "dark", StringComparison.OrdinalIgnoreCase),
                true))
            {
                // The form's Result and ThemeName are taken whichever way the dialog closed; the
                // caller then reads the fields through the GetUserRegistration methods.
                form.ShowDialog();
                userRegistration = form.Result;
                interfaceTheme = form.ThemeName;
                return form.SelectedAction;
            }
        }

        public string GetUserRegistrationFullName()
        {
            return userRegistration.FullName;
        }

        public string GetUserRegistrationLoginName()
        {
            return userRegistration.LoginName;
        }

        public string GetUserRegistrationInitialPassword()
        {
            return userRegistration.InitialPassword;
        }

        public string GetUserRegistrationPhone()
        {
            return userRegistration.Phone;
        }

        public string GetUserRegistrationSupervisorCode()
        {
            return userRegistration.SupervisorCode;
        }

        public long GetUserRegistrationProfileId()
        {
            return userRegistration.ProfileId;
        }

        public int GetUserRegistrationLevelId()
        {
            return userRegistration.LevelId;
        }

        public int GetUserRegistrationAccessMode()
        {
            return userRegistration.AccessMode;
        }

        public bool GetUserRegistrationUsesPos()
        {
            return userRegistration.UsesPos;
        }

        public bool GetUserRegistrationEndSessionAtPosExit()
        {
            return userRegistration.EndSessionAtPosExit;
        }

        public bool GetUserRegistrationCanOpenDrawer()
        {
            return userRegistration.CanOpenDrawer;
        }

        public double GetUserRegistrationMaxDiscount()
        {
            return userRegistration.MaxDiscount;
        }

        public long GetUserRegistrationWarehouseId()
        {
            return userRegistration.WarehouseId;
        }

        public long GetUserRegistrationTillTypeId()
        {
            return userRegistration.TillTypeId;
        }

        public long GetUserRegistrationCommissionAccountId()
        {
            return userRegistration.CommissionAccountId;
        }

        public string GetUserRegistrationEmail()
        {
            return userRegistration.Email;
        }

        public string GetUserRegistrationEmailProvider()
        {
            return userRegistration.EmailProvider;
        }

        public bool GetUserRegistrationConnectOAuthAfterSave()
        {
            return userRegistration.ConnectOAuthAfterSave;
        }

        public bool SetUserInterfaceTheme(string themeName)
        {
            // Input is trimmed and lower-cased, so ' Dark ' is stored as 'dark'; any other value
            // returns false and keeps the current theme.
            string normalized = (themeName ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized != "light" && normalized != "dark")
            {
                return false;
            }
            interfaceTheme = normalized;
            return true;
        }

        public string GetUserInterfaceTheme()
        {
            return interfaceTheme;
        }

        public int ShowUserDirectory(
            string companyName,
            string usersData,
            bool canCreate,
            bool canEdit,
            bool canManageProfiles)
        {
            // Reset before the form is built, so an exception while showing it leaves 0 rather
            // than an earlier selection.
            userDirectorySelectedUserId = 0;
            using (UserDirectoryForm form = new UserDirectoryForm(
                companyName,
                usersData,
                canCreate,
                canEdit,
                canManageProfiles,
                string.Equals(interfaceTheme, "dark", StringComparison.OrdinalIgnoreCase),
                "Gerir perfil e permissões"))
            {
                form.ShowDialog();
                interfaceTheme = form.ThemeName;
                userDirectorySelectedUserId = form.SelectedUserId;
                return form.SelectedAction;
            }
        }

        public long GetUserDirectorySelectedUserId()
        {
            return userDirectorySelectedUserId;
        }

        /// <summary>
        /// Id of the document saved in the last ShowDocumentEditor call, as reported by the form;
        /// reset to 0 at the start of each call.
        /// </summary>
        private long documentEditorSavedDocumentId;

        public int ShowDocumentEditor(
            string companyName,
            string connectionString,
            long userId,
            long userLevel,
            long defaultWarehouseId,
            string workDateIso)
        {
            documentEditorSavedDocumentId = 0;
            DateTime workDate;
            // Only an exact yyyy-MM-dd value is accepted; null, empty or any other format falls
            // back to today's date.
            if (!DateTime.TryParseExact(
                    workDateIso ?? string.Empty,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out workDate))
            {
                workDate = DateTime.Today;
            }

            // The connection string and user level are handed to the form unchanged; the theme
            // goes in but is not read back from this form.
            using (DocumentEditorForm form = new DocumentEditorForm(
                companyName,
                connectionString,
                userId,
                userLevel,
                defaultWarehouseId,
                workDate,
                string.Equals(interfaceTheme, "dark", StringComparison.OrdinalIgnoreCase)))
            {
                form.ShowDialog();
                documentEditorSavedDocumentId = form.SavedDocumentId;
                return form.SelectedAction;
            }
        }

        public long GetDocumentEditorSavedDocumentId()
        {
            return documentEditorSavedDocumentId;
        }
    }
}
