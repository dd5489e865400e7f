/*
 * Builds the login card that gates the bridge dashboard, turns the login result into session state
 * and screen state, and raises the startup notifications and sets the window icon.
 * InitializeAuthUi creates the controls once, and LayoutAuthUi then shows or hides them from
 * `_bridge.IsAuthenticated`. RestoreAuthenticationUiState fills the fields from the Windows
 * credential store, or from legacy settings. TryAutoLoginIfPossibleAsync or TryBridgeLoginAsync
 * sends them to `_authClient`. Every outcome ends in ApplyAuthenticationState, which pushes the
 * state into `_bridge`, toggles the dashboard, resets or loads module permissions and saves
 * settings. The `_restoringAuthenticationUi` flag makes StoreAuthenticationIntoSettings skip its
 * work while the fields are being filled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvaVik.Bridge;
using TalvaVik.Models;

namespace TalvaVik
{
    public partial class MainForm : Form
    {
        #region Authentification bridge

        /// <summary>
        /// Creates the login controls and must run before the other auth methods, which use these
        /// fields without null checks. The pixel positions here are the same as the ones
        /// LayoutAuthUi applies again when unauthenticated, so a layout change has to be made in
        /// both places.
        /// </summary>
        private void InitializeAuthUi()
        {
            authPanel = CreateCardPanel();
            // Plus de bande noire compacte visible : ce panel sert uniquement de
            // conteneur transparent pour le formulaire central.
            authPanel.Dock = DockStyle.None;
            // This height is temporary: LayoutAuthUi, called at the end of this method, resizes
            // the panel to 620x270.
            authPanel.Size = new Size(620, 260);
            authPanel.Padding = new Padding(20, 16, 20, 16);
            authPanel.Margin = new Padding(0);
            authPanel.BackColor = Color.FromArgb(8, 10, 18);
            authPanel.BorderStyle = BorderStyle.None;


            // Affichage du logo en premier : format logo uniquement, plus de grand rectangle noir.
            picAuthLogo = new PictureBox
            {
                AutoSize = false,
                Location = new Point(110, 14),
                Size = new Size(400, 92),
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            // A failed logo load is ignored, so the image stays empty and the login form still
            // works.
            try { picAuthLogo.Image = LoadBridgeLogoImage(); } catch { }
            lblAuthTitle = CreateSectionLabel("SECURITE / AUTHENTIFICATION");
            lblAuthTitle.Location = new Point(118, 118);

            lblAuthUser = CreateKeyLabel("Email / pseudo");
            lblAuthUser.Location = new Point(118, 152);
            lblAuthUser.AutoSize = true;

            txtBridgeLogin = new TextBox
            {
                BackColor = Color.FromArgb(15, 15, 21),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = Color.White,
                Location = new Point(214, 148),
                Size = new Size(210, 27),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // Each keystroke in the login field triggers a settings save.
            txtBridgeLogin.TextChanged += (_, __) => SaveSettings();

            lblAuthPassword = CreateKeyLabel("Mot de passe");
            lblAuthPassword.Location = new Point(118, 184);
            lblAuthPassword.AutoSize = true;

            txtBridgePassword = new TextBox
            {
                BackColor = Color.FromArgb(15, 15, 21),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = Color.White,
                Location = new Point(214, 180),
                Size = new Size(210, 27),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                UseSystemPasswordChar = true
            };
            txtBridgePassword.TextChanged += (_, __) => SaveSettings();
            // Enter in the password field starts a user-initiated login, so a failure is logged.
            // SuppressKeyPress stops the TextBox from handling the Enter key itself.
            txtBridgePassword.KeyDown += async (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    await TryBridgeLoginAsync(true);
                }
            };

            // The box is created checked and hidden, and LayoutAuthUi keeps it hidden, so
            // remembering the credentials cannot be turned off from the UI.
            chkRememberBridgePassword = CreateOptionCheckBox("Connexion automatique", 438, 181);
            chkRememberBridgePassword.Checked = true;
            chkRememberBridgePassword.Visible = false;
            chkRememberBridgePassword.CheckedChanged += (_, __) => SaveSettings();

            btnBridgeLogin = CreateButton("Connexion", true);
            btnBridgeLogin.Location = new Point(250, 220);
            btnBridgeLogin.Size = new Size(120, 34);
            btnBridgeLogin.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Passes true so that a refused login is written to the log.
            btnBridgeLogin.Click += async (_, __) => await TryBridgeLoginAsync(true);

            btnBridgeLogout = CreateButton("Déconnexion", false);
            btnBridgeLogout.Location = new Point(380, 220);
            btnBridgeLogout.Size = new Size(120, 34);
            btnBridgeLogout.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBridgeLogout.Click += (_, __) => LogoutBridge();

            lblAuthStatus = CreateKeyLabel("Etat");
            lblAuthStatus.Location = new Point(118, 224);
            lblAuthStatus.AutoSize = true;

            lblAuthStatusValue = CreateValueLabel("Connexion requise");
            lblAuthStatusValue.Location = new Point(156, 224);
            lblAuthStatusValue.AutoSize = true;
            lblAuthStatusValue.ForeColor = Color.FromArgb(255, 210, 64);

            lblNetworkLockInfo = new Label
            {
                AutoSize = false,
                Location = new Point(178, 222),
                Size = new Size(360, 28),
                Font = new Font("Segoe UI Semibold", 9.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 210, 64),
                Text = "Verrou réseau actif : sans connexion, aucun envoi vers SimRace Hub et aucune réception/commande du site."
            };

            authPanel.Controls.AddRange(new Control[]
            {
                picAuthLogo,
                lblAuthTitle,
                lblAuthUser,
                txtBridgeLogin,
                lblAuthPassword,
                txtBridgePassword,
                chkRememberBridgePassword,
                btnBridgeLogin,
                btnBridgeLogout,
                lblAuthStatus,
                lblAuthStatusValue,
                lblNetworkLockInfo
            });

            // Le panel login ne doit plus etre colle dans _proShell :
            // il est ajoute directement au formulaire.
            Controls.Add(authPanel);
            // Puts the auth panel at the z-order slot that optionsPanel holds. GetChildIndex
            // throws if optionsPanel is not already a child of the form, so optionsPanel has to be
            // added first.
            Controls.SetChildIndex(authPanel, Controls.GetChildIndex(optionsPanel));
            LayoutAuthUi();
        }

        /// <summary>
        /// Has two states. When unauthenticated, it re-parents, centers and shows the login card
        /// with only the input controls visible. When authenticated, it hides the card and its
        /// status controls.
        /// </summary>
        private void LayoutAuthUi()
        {
            if (authPanel == null) return;

            if (!_bridge.IsAuthenticated)
            {
                // Cadre centre avec logo visible ; champ mot de passe decale
                // pour eviter le chevauchement. Le panel reste enfant direct de MainForm.
                if (authPanel.Parent != this)
                {
                    // If other code has moved the panel into another container, it is detached and
                    // added back to the form so that centering uses the form's client area.
                    authPanel.Parent?.Controls.Remove(authPanel);
                    Controls.Add(authPanel);
                }
                authPanel.Visible = true;
                authPanel.Dock = DockStyle.None;
                authPanel.Size = new Size(620, 270);
                authPanel.BackColor = Color.FromArgb(8, 10, 18);
                authPanel.BorderStyle = BorderStyle.None;
                authPanel.Anchor = AnchorStyles.None;
                // Centers the card, with the vertical position lifted by 24 px. For a 1280x800
                // client area, Left = (1280-620)/2 = 330 and Top = (800-270)/2-24 = 241. A client
                // area narrower than 620 gives a negative value, which Math.Max clamps to 0.
                authPanel.Left = Math.Max(0, (ClientSize.Width - authPanel.Width) / 2);
                authPanel.Top = Math.Max(0, (ClientSize.Height - authPanel.Height) / 2 - 24);

                if (picAuthLogo != null) picAuthLogo.Visible = true;
                lblAuthTitle.Visible = true;
                lblAuthUser.Visible = true;
                txtBridgeLogin.Visible = true;
                lblAuthPassword.Visible = true;
                txtBridgePassword.Visible = true;
                // Before login, only the logo, title, the two fields and the Connexion button are
                // shown. The logout button, status labels and lock notice stay hidden.
                chkRememberBridgePassword.Visible = false;
                btnBridgeLogin.Visible = true;
                btnBridgeLogout.Visible = false;
                lblAuthStatus.Visible = false;
                lblAuthStatusValue.Visible = false;
                lblNetworkLockInfo.Visible = false;

                // Positions are set again on each call so that the card looks the same whatever
                // other code has changed.
                if (picAuthLogo != null)
                {
                    picAuthLogo.Location = new Point(110, 14);
                    picAuthLogo.Size = new Size(400, 92);
                }
                lblAuthTitle.Location = new Point(118, 118);
                lblAuthUser.Location = new Point(118, 152);
                txtBridgeLogin.Location = new Point(214, 148);
                txtBridgeLogin.Width = 210;
                lblAuthPassword.Location = new Point(118, 184);
                txtBridgePassword.Location = new Point(214, 180);
                txtBridgePassword.Width = 210;
                chkRememberBridgePassword.Location = new Point(438, 181);
                btnBridgeLogin.Location = new Point(250, 220);

                // Puts the card above the other form children so that nothing covers it.
                authPanel.BringToFront();
                return;
            }

            // Once authenticated, the whole card is hidden, and its status and button controls are
            // hidden as well.
            authPanel.Visible = false;
            btnBridgeLogout.Visible = false;
            btnBridgeLogin.Visible = false;
            lblAuthStatus.Visible = false;
            lblAuthStatusValue.Visible = false;
            lblNetworkLockInfo.Visible = false;
        }

        private void RestoreAuthenticationUiState()
        {
            // Assigning Text below fires the TextChanged handlers, which call SaveSettings.
            // StoreAuthenticationIntoSettings returns early while this flag is true, and the
            // finally block clears the flag even if restoring throws.
            _restoringAuthenticationUi = true;
            try
            {
                // Une seule connexion : email ou pseudo + mot de passe.
                // Le mot de passe est memorise dans le coffre d'identifiants Windows,
                // jamais dans settings.json en clair.
                string credentialUser = string.Empty;
                string credentialPassword = string.Empty;
                // When the credential store yields nothing, values come from the legacy settings.
                // The password is taken only if RememberBridgePassword was set.
                if (!WindowsCredentialStore.TryRead(out credentialUser, out credentialPassword))
                {
                    // Migration depuis ancien settings en clair, puis immediate purge/reecriture protegee.
                    credentialUser = _settings.BridgeUsernameOrEmail ?? string.Empty;
                    credentialPassword = _settings.RememberBridgePassword ? (_settings.BridgePassword ?? string.Empty) : string.Empty;
                    // Values are copied into the credential store only when both a non-blank user
                    // and a non-empty password exist.
                    if (!string.IsNullOrWhiteSpace(credentialUser) && !string.IsNullOrEmpty(credentialPassword))
                        WindowsCredentialStore.TrySave(credentialUser, credentialPassword);
                }

                // The box is forced on to match the forced RememberBridgePassword = true below.
                chkRememberBridgePassword.Checked = true;
                txtBridgeLogin.Text = credentialUser;
                txtBridgePassword.Text = credentialPassword;

                // settings.json ne doit pas garder le mot de passe en clair.
                _settings.BridgeUsernameOrEmail = credentialUser;
                _settings.RememberBridgePassword = true;
                // This only clears the plaintext password in memory. It reaches disk through the
                // SaveSettings call at the end of ApplyAuthenticationState, which runs next.
                _settings.BridgePassword = string.Empty;
            }
            finally
            {
                _restoringAuthenticationUi = false;
            }

            // L'etat restaure reste non authentifie : seule une connexion bridge valide deverrouille la session.
            ApplyAuthenticationState(false,
                _settings.BridgeAuthenticatedUser,
                "Connexion automatique...",
                _settings.BridgeAuthenticatedUserId);
        }

        /// <summary>
        /// Meant to follow RestoreAuthenticationUiState, since it reads the fields that method
        /// filled. It passes false so that a failed automatic attempt is not logged as AUTH_ERR.
        /// </summary>
        private async System.Threading.Tasks.Task TryAutoLoginIfPossibleAsync()
        {
            if (string.IsNullOrWhiteSpace(txtBridgeLogin.Text) || string.IsNullOrWhiteSpace(txtBridgePassword.Text))
            {
                lblAuthStatusValue.Text = "Identifiants requis";
                return;
            }

            lblAuthStatusValue.Text = "Connexion automatique...";
            await TryBridgeLoginAsync(false);
        }

        private async System.Threading.Tasks.Task TryBridgeLoginAsync(bool userInitiated = true)
        {
            // The login is trimmed but the password is kept exactly as typed. A password made only
            // of whitespace is still rejected by the check below.
            string usernameOrEmail = txtBridgeLogin.Text.Trim();
            string password = txtBridgePassword.Text ?? string.Empty;

            if (string.IsNullOrWhiteSpace(usernameOrEmail) || string.IsNullOrWhiteSpace(password))
            {
                ApplyAuthenticationState(false, string.Empty, "Identifiants requis", 0);
                return;
            }

            // Disables the button while the request is pending so that repeated clicks do not
            // start parallel logins.
            btnBridgeLogin.Enabled = false;
            btnBridgeLogin.Text = "Connexion...";
            lblAuthStatusValue.Text = "Connexion...";
            lblAuthStatusValue.ForeColor = Color.FromArgb(255, 210, 64);

            var result = await _authClient.LoginAsync(usernameOrEmail, password);

            // The button is re-enabled after the await. On success, ApplyAuthenticationState then
            // disables it again, because it sets Enabled to !isAuthenticated.
            btnBridgeLogin.Enabled = true;
            btnBridgeLogin.Text = "Connexion";

            if (result.Ok)
            {
                // Identifiants valides : memorises dans le coffre Windows,
                // jamais en clair dans settings.json.
                WindowsCredentialStore.TrySave(usernameOrEmail, password);
                _settings.BridgeUsernameOrEmail = usernameOrEmail;
                _settings.RememberBridgePassword = true;
                _settings.BridgePassword = string.Empty;
                ApplyAuthenticationState(true, result.Username, "Connecté : " + result.Username, result.UserId, result.RaceControlScope);
                Log("AUTH_OK " + result.Username);

                // On applique immédiatement les permissions envoyées
                // dans la même réponse de connexion ; sinon elles sont chargées à part.
                if (result.Permissions != null)
                {
                    // The second argument is false in every call in this file.
                    ApplyModulePermissionsToUi(result.Permissions, false);
                    SaveSettings();
                    Log($"BRIDGE_ROLE_LOGIN role={result.Permissions.ModeLabel} loaded={result.Permissions.PermissionsLoaded} modules={result.Permissions.ToShortText()} msg={result.Permissions.SourceMessage}");
                }
                else
                {
                    // This path is used when the login response carried no permissions. The user
                    // id, name and scope from the response are sent to the permission client.
                    await RefreshBridgePermissionsAsync(result.UserId, result.Username, result.RaceControlScope);
                }
            }
            else
            {
                // A refusal resets the state with user id 0 and falls back to "Connexion refusée"
                // when the server gave no message. userInitiated only controls logging.
                ApplyAuthenticationState(false, string.Empty, string.IsNullOrWhiteSpace(result.Message) ? "Connexion refusée" : result.Message, 0);
                if (userInitiated)
                    Log("AUTH_ERR " + result.Message);
            }
        }

        /// <summary>
        /// Leaves the login fields and the credential store untouched, so a later automatic login
        /// can still use them.
        /// </summary>
        private void LogoutBridge()
        {
            ApplyAuthenticationState(false, string.Empty, "Déconnecté", 0);
            // ApplyAuthenticationState(false) has already applied DriverSafe("Connexion requise").
            // This call overrides it so that the source message reads "Déconnecté".
            ApplyModulePermissionsToUi(BridgeModulePermissions.DriverSafe("Déconnecté"), false);
            Log("AUTH_LOGOUT");
        }

        /// <summary>
        /// Shows a loading notice, fetches permissions from the site, applies them and saves them.
        /// The result is logged with the same fields as the login-response path.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshBridgePermissionsAsync(int userId, string username, string raceControlScope)
        {
            lblNetworkLockInfo.Text = "Chargement des rôles/modules bridge depuis le site...";
            lblNetworkLockInfo.ForeColor = Color.FromArgb(255, 210, 64);

            BridgeModulePermissions perms = await _permissionClient.GetPermissionsAsync(userId, username, raceControlScope);
            ApplyModulePermissionsToUi(perms, false);
            SaveSettings();

            Log($"BRIDGE_ROLE role={perms.ModeLabel} loaded={perms.PermissionsLoaded} modules={perms.ToShortText()} msg={perms.SourceMessage}");
        }

        /// <summary>
        /// The single place where the authentication state changes. Order matters: `_bridge` is
        /// updated first because SetBridgeDashboardVisible, LayoutAuthUi and
        /// UpdateAuthRequiredBridgeState read `_bridge.IsAuthenticated`.
        /// </summary>
        private void ApplyAuthenticationState(bool isAuthenticated, string username, string statusText, int userId = 0, string raceControlScope = "")
        {
            // An empty scope keeps the scope already stored in the settings. Logout passes "", so
            // the previous scope is still handed to `_bridge` and stays in the settings.
            string safeScope = string.IsNullOrWhiteSpace(raceControlScope)
                ? (_settings?.RaceControlScope ?? string.Empty)
                : raceControlScope;

            _bridge.SetAuthenticationState(isAuthenticated, username ?? string.Empty, userId, safeScope);

            if (_settings != null && !string.IsNullOrWhiteSpace(safeScope))
                _settings.RaceControlScope = safeScope;

            // SetBridgeDashboardVisible(false) writes "Connexion requise" into the status label.
            // The next line runs after it, so the caller's statusText is what stays visible, for
            // example "Connexion automatique...".
            SetBridgeDashboardVisible(isAuthenticated);
            lblAuthStatusValue.Text = statusText;
            lblAuthStatusValue.ForeColor = isAuthenticated ? Color.FromArgb(32, 227, 132) : Color.FromArgb(255, 210, 64);
            // The two buttons are exclusive: exactly one of login and logout is enabled.
            btnBridgeLogin.Enabled = !isAuthenticated;
            btnBridgeLogout.Enabled = isAuthenticated;

            UpdateAuthRequiredBridgeState();
            // Without a live session no snapshot follows, so the status refresh runs now.
            if (!_bridge.IsLiveSessionActive) UpdateNoGameState();

            if (!isAuthenticated)
            {
                // Any logged-out state falls back to the DriverSafe permission set.
                ApplyModulePermissionsToUi(BridgeModulePermissions.DriverSafe("Connexion requise"), false);
            }

            if (lblNetworkLockInfo != null)
            {
                lblNetworkLockInfo.Text = isAuthenticated
                    ? "Connecté : chargement des permissions bridge..."
                    : "Verrou réseau actif : aucun envoi vers SimRace Hub et aucune réception/commande du site.";
                lblNetworkLockInfo.ForeColor = isAuthenticated ? Color.FromArgb(32, 227, 132) : Color.FromArgb(255, 210, 64);
            }

            // Vérification silencieuse des mises à jour après connexion.
            if (isAuthenticated && _settings != null && _settings.EnableAutoUpdateCheck)
            {
                // BeginInvoke queues the update check on the UI message loop, so it runs after
                // this method and SaveSettings finish and not in the middle of them.
                BeginInvoke(new System.Action(async () =>
                {
                    await CheckForUpdatesAsync(false);
                }));
            }

            // Saving after every state change also persists the scope and the blanked password set
            // earlier.
            SaveSettings();
        }

        /// <summary>
        /// scrollHost and logsPanel are hidden in both states. pluginPanel and optionsPanel are
        /// hidden only when they are direct children of the form.
        /// </summary>
        private void SetBridgeDashboardVisible(bool isAuthenticated)
        {
            if (headerPanel != null) headerPanel.Visible = isAuthenticated;
            if (_proShell != null) _proShell.Visible = isAuthenticated;
            if (footerPanel != null) footerPanel.Visible = isAuthenticated;
            if (scrollHost != null) scrollHost.Visible = false;
            if (logsPanel != null) logsPanel.Visible = false;
            if (pluginPanel != null && pluginPanel.Parent == this) pluginPanel.Visible = false;
            if (optionsPanel != null && optionsPanel.Parent == this) optionsPanel.Visible = false;

            if (picAuthLogo != null) picAuthLogo.Visible = !isAuthenticated;
            if (lblNetworkLockInfo != null) lblNetworkLockInfo.Visible = !isAuthenticated;
            // Uses the `_bridge` state that ApplyAuthenticationState has already set, so the login
            // card shows or hides to match.
            LayoutAuthUi();

            LayoutProShellBounds();

            if (!isAuthenticated)
            {
                lblAuthStatusValue.Text = "Connexion requise";
                lblAuthStatusValue.ForeColor = Color.FromArgb(255, 210, 64);
            }
        }

        /// <summary>
        /// Rewrites the status labels on the dashboard from `_bridge.IsAuthenticated`: green "Prêt"
        /// values when signed in, amber locked values otherwise.
        /// </summary>
        private void UpdateAuthRequiredBridgeState()
        {
            if (_bridge.IsAuthenticated)
            {
                lblRaceLiveValue.Text = "Prêt";
                lblRaceLiveValue.ForeColor = Color.FromArgb(32, 227, 132);
                lblTelemetryLinkValue.Text = "Prêt";
                lblTelemetryLinkValue.ForeColor = Color.FromArgb(32, 227, 132);
                lblTelemetryMsgValue.Text = "Telemetry prête";
                lblSiteValue.Text = "Connecté : " + _bridge.AuthenticatedUser;
                lblSiteValue.ForeColor = Color.FromArgb(32, 227, 132);
                lblUploadValue.Text = "Prêt";
                lblUploadValue.ForeColor = Color.FromArgb(32, 227, 132);
                // The race-live message is replaced only when it is empty or still shows a lock or
                // auth message, so any other message already there is kept. The "Authentification"
                // test is case-sensitive and "verrouillé" is not, so "Réseau verrouillé : ..."
                // matches.
                if (string.IsNullOrWhiteSpace(lblRaceLiveMsgValue.Text) || lblRaceLiveMsgValue.Text.Contains("Authentification") || lblRaceLiveMsgValue.Text.Contains("verrouillé", StringComparison.OrdinalIgnoreCase))
                    lblRaceLiveMsgValue.Text = "Bridge prêt";
                return;
            }

            lblRaceLiveValue.Text = "Verrouillé";
            lblRaceLiveValue.ForeColor = Color.FromArgb(255, 210, 64);
            lblTelemetryLinkValue.Text = "Verrouillé";
            lblTelemetryLinkValue.ForeColor = Color.FromArgb(255, 210, 64);
            lblTelemetryMsgValue.Text = "Authentification requise";
            lblSiteValue.Text = "Connexion requise";
            lblSiteValue.ForeColor = Color.FromArgb(255, 210, 64);
            lblUploadValue.Text = "Réseau verrouillé";
            lblUploadValue.ForeColor = Color.FromArgb(255, 210, 64);
            lblRaceLiveMsgValue.Text = "Réseau verrouillé : aucun envoi ni réception site";
        }

        private void StoreAuthenticationIntoSettings()
        {
            if (_settings == null) return;
            // Skipped while RestoreAuthenticationUiState fills the fields, so half-restored text
            // cannot overwrite the settings.
            if (_restoringAuthenticationUi) return;

            _settings.BridgeUsernameOrEmail = txtBridgeLogin?.Text?.Trim() ?? string.Empty;
            // Connexion automatique forcée : plus de persistance en clair.
            _settings.RememberBridgePassword = true;
            _settings.BridgePassword = string.Empty;
            // When not authenticated, the user name is cleared and the id set to 0, but the last
            // race control scope is kept.
            _settings.BridgeAuthenticatedUser = _bridge.IsAuthenticated ? _bridge.AuthenticatedUser : string.Empty;
            _settings.BridgeAuthenticatedUserId = _bridge.IsAuthenticated ? _bridge.AuthenticatedUserId : 0;
            _settings.RaceControlScope = _bridge.IsAuthenticated ? _bridge.RaceControlScope : (_settings.RaceControlScope ?? string.Empty);
        }
        #endregion Authentification bridge

        #region Etats visuels UX

        internal event Action<string> StartupStatusChanged;
        internal event EventHandler StartupUiReady;

        private void RaiseStartupStatus(string text)
        {
            // Exceptions thrown by subscribers are swallowed so that a faulty listener cannot
            // break startup.
            try { StartupStatusChanged?.Invoke(text); } catch { }
        }

        private void RaiseStartupUiReady()
        {
            // Raised only once: `_startupUiReadyRaised` stays true, so later calls do nothing.
            if (_startupUiReadyRaised) return;
            _startupUiReadyRaised = true;
            try { StartupUiReady?.Invoke(this, EventArgs.Empty); } catch { }
        }

        private void ApplySrhWindowIcon()
        {
            try
            {
                // A `srh_icon.ico` file next to the executable takes priority over the
                // executable's own icon.
                string iconPath = Path.Combine(AppContext.BaseDirectory, "srh_icon.ico");
                if (File.Exists(iconPath))
                {
                    using (Icon icon = new Icon(iconPath))
                    {
                        // The clone is kept because the using block disposes the loaded icon when
                        // it ends.
                        Icon = (Icon)icon.Clone();
                        ShowIcon = true;
                    }
                }
                else
                {
                    // Fallback used when the .ico file is absent: the icon associated with the
                    // executable, applied only if one is returned. Any failure on either path
                    // leaves the current icon unchanged.
                    using (Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                    {
                        if (icon != null)
                        {
                            Icon = (Icon)icon.Clone();
                            ShowIcon = true;
                        }
                    }
                }
            }
            catch { }
        }
        #endregion Etats visuels UX
    }
}
