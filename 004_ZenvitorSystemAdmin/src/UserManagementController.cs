/*
 * Runs the user administration dialogs as modal loops. A directory list dispatches on the chosen
 * action to profile permissions, access toggles or the user editor, and each branch returns to a
 * rebuilt list until that list is closed. The theme flag is passed into every dialog and read back
 * from it, so a theme switched in one form carries into the next. The editor keeps typed data
 * across reopenings and saves only after a backup folder is picked.
 */
using System;
using System.Windows.Forms;
using Zenvitor.Interop.Contracts;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    internal static class UserManagementController
    {
        /// <summary>
        /// Returns the final theme choice; the loop ends only when the directory form reports
        /// action 0.
        /// </summary>
        internal static bool Show(Form owner, AdminSession session, bool dark)
        {
            while (true)
            {
                // Rebuilt on every pass so the result of the previous action shows in the list.
                string directory = UserManagementService.Directory(session);
                int action;
                long id;
                using (UserDirectoryForm form = new UserDirectoryForm(
                    session.Company.Name, directory, true, true, true, dark, "Gerir perfis"))
                {
                    form.StartPosition = FormStartPosition.CenterParent;
                    form.ShowDialog(owner);
                    dark = form.ThemeName == "dark";
                    action = form.SelectedAction;
                    id = form.SelectedUserId;
                }
                if (action == 0) return dark;
                // Checked again before every action other than closing, not only once at entry.
                AdminService.Require(session);
                if (action == 3)
                {
                    // With no selection (id 0) the permission form opens on profile 0; otherwise
                    // the selected user's profile is loaded, and the checked cast throws
                    // OverflowException for a value beyond int range.
                    int profile = id == 0L
                        ? 0
                        : checked((int)UserManagementService.Load(session, id).Data.ProfileId);
                    dark = Profiles(owner, session, dark, profile);
                    continue;
                }
                if (action == 4 || action == 5)
                {
                    // Action 4 passes true and action 5 passes false.
                    UserManagementService.ChangeAccess(session, id, action == 4);
                    continue;
                }
                // Unknown action codes just redisplay the list; action 1 creates a user by passing
                // id 0, and 2 edits the selected one.
                if (action != 1 && action != 2) continue;
                dark = Edit(owner, session, action == 1 ? 0L : id, dark);
            }
        }

        /// <summary>
        /// Opens the permission editor on the given profile and returns the theme that form ended
        /// with.
        /// </summary>
        private static bool Profiles(Form owner, AdminSession session, bool dark, int profile = 0)
        {
            AdminService.Require(session);
            using (PermissionForm form = new PermissionForm(session, dark, profile))
            {
                form.ShowDialog(owner);
                return form.Dark;
            }
        }

        private static bool Edit(Form owner, AdminSession session, long id, bool dark)
        {
            // Id 0 loads the record used for a new user.
            UserEdit edit = UserManagementService.Load(session, id);
            UserRegistrationData current = edit.Data;
            while (true)
            {
                int action;
                AdminService.Require(session);
                using (UserRegistrationForm form = new UserRegistrationForm(
                    session.Company.Name, current, edit.Profiles, edit.Warehouses,
                    edit.Tills, edit.Accounts, edit.MaxLevel, edit.MaxAccess, false, dark, false))
                {
                    form.StartPosition = FormStartPosition.CenterParent;
                    form.ShowDialog(owner);
                    dark = form.ThemeName == "dark";
                    action = form.SelectedAction;
                    // Taken after every close, so a failed save or a detour to profiles reopens
                    // the form with what was typed.
                    current = form.Result;
                }
                if (action == 0) return dark;
                if (action == 2)
                {
                    dark = Profiles(owner, session, dark, checked((int)current.ProfileId));
                    // Only the profile list is reloaded, so changes from the permission form
                    // appear without discarding the unsaved data in current.
                    edit.Profiles = UserManagementService.Load(session, id).Profiles;
                    continue;
                }
                if (action != 1) continue;
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Pasta para a cópia de segurança antes de guardar o utilizador. Feche ERP/POS que usam esta base.";
                    // Cancelling the folder picker reopens the form instead of saving without a
                    // backup.
                    if (dialog.ShowDialog(owner) != DialogResult.OK) continue;
                    try
                    {
                        owner.UseWaitCursor = true;
                        // For a new user (id 0) the returned code is shown with a note about first
                        // sign-in.
                        string code = UserManagementService.Save(session, edit, current, dialog.SelectedPath);
                        owner.UseWaitCursor = false;
                        MessageBox.Show(owner, code + (id == 0L
                            ? "\r\nO utilizador deve entrar no ERP/POS com o código inicial para definir a palavra-passe."
                            : ""), "Zenvitor | Utilizador guardado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return dark;
                    }
                    catch (UnauthorizedAccessException) { throw; }
                    catch (Exception ex)
                    {
                        owner.UseWaitCursor = false;
                        MessageBox.Show(owner, "Não foi possível guardar o utilizador.\r\n" + ex.Message,
                            "Zenvitor | Utilizadores", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    finally { owner.UseWaitCursor = false; }
                }
            }
        }
    }
}
