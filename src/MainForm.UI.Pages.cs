/*
 * Builds the window's settings, update, help and log pages, plus helpers for card grids,
 * flat-button hover colours and log boxes. Each page builder calls BuildPageFrame, which returns
 * the outer page and a content panel through an out parameter. Blocks are then docked into that
 * content panel, and the page is returned. The settings page moves the existing pluginPanel and
 * optionsPanel into its own grid, so they leave whatever parent held them before. The log page
 * fills a coloured RichTextBox from the last lines of txtLogs, and AppendColoredLogLine picks each
 * line's colour from markers in its text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalvaVik
{
    public partial class MainForm
    {
        /// <summary>
        /// Makes a 3-column, 2-row grid of equal cells, 430 px tall and docked to the top of
        /// parent. It returns the grid so AddPageCard can drop a card into each cell.
        /// </summary>
        private TableLayoutPanel CreatePageCardGrid(Panel parent)
        {
            TableLayoutPanel grid=new TableLayoutPanel{Dock=DockStyle.Top,Height=430,ColumnCount=3,RowCount=2,BackColor=UiBg,Margin=Padding.Empty,Padding=Padding.Empty};
            // Three 33.333% columns split the width evenly, and the two 50% rows below split the
            // height evenly.
            for(int i=0;i<3;i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent,50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent,50));
            parent.Controls.Add(grid); return grid;
        }

        /// <summary>
        /// Builds one card in the cell (col, row) and returns its value label, so the caller can
        /// change the shown value later without looking the card up.
        /// </summary>
        private Label AddPageCard(TableLayoutPanel grid,int col,int row,string title,string value,Color accent)
        {
            Panel card=new Panel{Dock=DockStyle.Fill,Margin=new Padding(6),BackColor=UiPanel,Padding=new Padding(16)};
            // The chrome is redrawn with this card's accent on every paint, so it follows resizes.
            card.Paint+=(_,e)=>DrawCardChrome(e.Graphics,card.ClientRectangle,accent,true);
            Label t=new Label{Dock=DockStyle.Top,Height=30,Text=title,ForeColor=UiMuted,Font=new Font("Segoe UI Semibold",8.8f,FontStyle.Bold)};
            Label v=new Label{Dock=DockStyle.Fill,Text=value,ForeColor=UiText,Font=new Font("Segoe UI",10.2f),TextAlign=ContentAlignment.TopLeft,Padding=new Padding(0,8,0,0)};
            // The Fill value label is added before the Top title. WinForms docks later-added
            // controls first, so the title takes the top strip and the value fills what is left
            // below it.
            card.Controls.Add(v); card.Controls.Add(t); grid.Controls.Add(card,col,row); return v;
        }

        /// <summary>
        /// Walks the whole control tree under root and gives each flat button hover and pressed
        /// colours. Buttons listed in _proRacingButtons are skipped and keep their own styling.
        /// </summary>
        private void StabilizeFlatButtonHoverRecursive(Control root)
        {
            foreach(Control c in root.Controls)
            {
                if(c is Button b && b.FlatStyle==FlatStyle.Flat && !_proRacingButtons.Contains(b))
                {
                    // Captures the border colour as it is now, so the mouse handlers below can put
                    // that same colour back.
                    var border=b.FlatAppearance.BorderSize>0 ? b.FlatAppearance.BorderColor : Color.Transparent;
                    // Buttons with a transparent back colour have nothing to blend from, so they
                    // get fixed colours. Other buttons are blended toward UiText by .035 for hover
                    // and by .06 for pressed, a slightly stronger change.
                    var over=b.BackColor==Color.Transparent ? Color.FromArgb(25,31,44) : BlendOpaque(b.BackColor, UiText, .035);
                    var down=b.BackColor==Color.Transparent ? Color.FromArgb(29,35,49) : BlendOpaque(b.BackColor, UiText, .06);
                    b.FlatAppearance.MouseOverBackColor=over;
                    b.FlatAppearance.MouseDownBackColor=down;
                    // Reapplies the captured border colour on enter and leave, so hovering never
                    // changes the border of a bordered button.
                    b.MouseEnter+=(_,__)=>{ if(b.FlatAppearance.BorderSize>0) b.FlatAppearance.BorderColor=border; };
                    b.MouseLeave+=(_,__)=>{ if(b.FlatAppearance.BorderSize>0) b.FlatAppearance.BorderColor=border; };
                }
                // Recursion reaches buttons nested at any depth inside panels, including children
                // of a button that matched above.
                if(c.HasChildren) StabilizeFlatButtonHoverRecursive(c);
            }
        }

        private Control BuildSettingsPage()
        {
            Panel page=BuildPageFrame("PARAMÈTRES","Configuration du Bridge, du site et du lancement automatique des simulateurs.",out Panel content,false);
            content.AutoScroll=true;
            // A single column of 11 fixed-height rows. The even rows 0, 2, 4, 6, 8 and 10 hold the
            // blocks, and the odd rows are 10 px spacers, so each block below must be placed on an
            // even row.
            TableLayoutPanel settingsGrid=new TableLayoutPanel{Dock=DockStyle.Top,Height=868,BackColor=UiBg,Padding=Padding.Empty,Margin=Padding.Empty,ColumnCount=1,RowCount=11};
            settingsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,128)); // Shared memory LMU
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,10)); // Espacement
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,236)); // Options
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,10)); // Espacement
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,92)); // Langue
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,10)); // Espacement
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,94)); // Démarrer avec
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,10)); // Espacement
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,96)); // Overlay LMU / broadcast RF2
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,10)); // Espacement
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,152)); // SRH Rating
            content.Controls.Add(settingsGrid);

            // BLOC 1 — Langue de l'interface
            Panel languagePanel=new Panel{Dock=DockStyle.Top,Height=92,BackColor=UiPanel,Padding=new Padding(15,8,15,8),Margin=new Padding(0,0,0,8)};
            Label lblLanguage=new Label{Dock=DockStyle.Top,Height=22,Text="LANGUE DE L'INTERFACE",ForeColor=UiText,Font=new Font("Segoe UI Semibold",9,FontStyle.Bold)};
            Label lblLanguageHint=new Label{Dock=DockStyle.Top,Height=20,Text="Détection automatique de la langue Windows. Le choix est mémorisé localement.",ForeColor=UiMuted,Font=new Font("Segoe UI",7.5f)};
            _proLanguageCombo=new ComboBox{Dock=DockStyle.Top,Height=29,DropDownStyle=ComboBoxStyle.DropDownList,BackColor=UiPanel2,ForeColor=UiText,FlatStyle=FlatStyle.Flat};
            string[] codes={"auto","fr","en","de","es","it","pt"};
            // The items are filled only on the first call, in the same order as codes, so an index
            // in the combo always maps to the same entry in codes.
            void SelectLanguageIndex(int index){ if(_proLanguageCombo.Items.Count==0) foreach(string code in codes) _proLanguageCombo.Items.Add(code); _proLanguageCombo.SelectedIndex=index; }
            // A null UiLanguage counts as "auto", and an unknown code falls back to index 0. For
            // example, "de" selects index 3. The handler is attached after the first selection, so
            // building the page does not call ApplyLanguage. Math.Max keeps a -1 index from
            // reaching the array.
            int idx=Array.IndexOf(codes,_settings.UiLanguage ?? "auto"); SelectLanguageIndex(idx>=0?idx:0); _proLanguageCombo.SelectedIndexChanged+=(_,__)=>{_settings.UiLanguage=codes[Math.Max(0,_proLanguageCombo.SelectedIndex)];ApplyLanguage(_settings.UiLanguage,true);};
            // Controls are added bottom-first because of the reverse docking order: the title ends
            // up on top, then the hint, then the combo.
            languagePanel.Controls.Add(_proLanguageCombo); languagePanel.Controls.Add(lblLanguageHint); languagePanel.Controls.Add(lblLanguage);

            // BLOC 2 — Démarrage automatique avec LMU / rFactor 2.
            Panel launchPanel=new Panel{Dock=DockStyle.Top,Height=94,BackColor=UiPanel,Padding=new Padding(15,8,15,8),Margin=new Padding(0,0,0,8)};
            Label lblLaunchWithGames=new Label{Dock=DockStyle.Top,Height=22,Text="DÉMARRAGE AVEC LMU / rFactor 2",ForeColor=UiText,Font=new Font("Segoe UI Semibold",9,FontStyle.Bold)};
            Label lblLaunchHint=new Label{Dock=DockStyle.Top,Height=24,Text="Lance automatiquement le Bridge quand Le Mans Ultimate ou rFactor 2 démarre.",ForeColor=UiMuted,Font=new Font("Segoe UI",7.5f)};
            // The box starts checked if either the saved setting or the startup watchdog is on.
            // CheckedChanged is attached on the next line, after this initial value, so building
            // the page does not call ToggleLaunchBridgeWithGames.
            _proLaunchWithGamesToggle=new CheckBox{Dock=DockStyle.Top,Height=28,Text="Lancer automatiquement le Bridge avec LMU / rFactor 2",Checked=_settings.LaunchBridgeWithLmuOrRf2 || StartupManager.IsGameWatchdogOnStartupEnabled(),ForeColor=UiText,BackColor=Color.Transparent,Font=new Font("Segoe UI Semibold",8.2f,FontStyle.Bold),Cursor=Cursors.Hand};
            _proLaunchWithGamesToggle.CheckedChanged+=(_,__)=>ToggleLaunchBridgeWithGames(_proLaunchWithGamesToggle.Checked);
            launchPanel.Controls.Add(_proLaunchWithGamesToggle); launchPanel.Controls.Add(lblLaunchHint); launchPanel.Controls.Add(lblLaunchWithGames);
            // Bloc overlay LMU / broadcast natif rFactor 2
            Panel broadcastPanel=new Panel{Dock=DockStyle.Top,Height=96,BackColor=UiPanel,Padding=new Padding(15,8,15,8),Margin=Padding.Empty};
            Label lblBroadcast=new Label{Dock=DockStyle.Top,Height=24,Text="OVERLAY LMU / BROADCAST NATIF RF2",ForeColor=UiText,Font=new Font("Segoe UI Semibold",9,FontStyle.Bold)};
            Label lblBroadcastHint=new Label{Dock=DockStyle.Top,Height=50,Text="LMU conserve son overlay SRH actuel. rFactor 2 utilise uniquement les commandes Broadcast officielles localhost:5397, accessibles dans BROADCAST TV IA.",ForeColor=UiMuted,Font=new Font("Segoe UI",8)};
            broadcastPanel.Controls.Add(lblBroadcastHint); broadcastPanel.Controls.Add(lblBroadcast);
            // Réutilise les panels plugin/options existants comme blocs grille.
            if(pluginPanel.Parent!=null) pluginPanel.Parent.Controls.Remove(pluginPanel);
            if(optionsPanel.Parent!=null) optionsPanel.Parent.Controls.Remove(optionsPanel);
            // Dock Fill makes each reused panel fill its grid cell, whatever layout it had before.
            pluginPanel.Dock=DockStyle.Fill;pluginPanel.Margin=Padding.Empty;pluginPanel.Height=128;pluginPanel.Visible=true;pluginPanel.BackColor=UiPanel;
            lblPluginPath.Text="SHARED MEMORY LMU / rFactor 2";
            lblPluginPath.ForeColor=UiOrange;
            optionsPanel.Dock=DockStyle.Fill;optionsPanel.Margin=Padding.Empty;optionsPanel.Height=236;optionsPanel.Visible=true;optionsPanel.BackColor=UiPanel;
            languagePanel.Dock=DockStyle.Fill;languagePanel.Margin=Padding.Empty;
            launchPanel.Dock=DockStyle.Fill;launchPanel.Margin=Padding.Empty;
            // Row indices match the RowStyles above: 0 is 128 px, 2 is 236 px, 4 is 92 px and 6 is
            // 94 px.
            settingsGrid.Controls.Add(pluginPanel,0,0);
            settingsGrid.Controls.Add(optionsPanel,0,2);
            settingsGrid.Controls.Add(languagePanel,0,4);
            settingsGrid.Controls.Add(launchPanel,0,6);
            // Bloc SRH Rating local.
            Panel ratingPanel=new Panel{Dock=DockStyle.Fill,Height=152,BackColor=UiPanel,Padding=new Padding(15,8,15,8),Margin=Padding.Empty};
            Label lblRating=new Label{Dock=DockStyle.Top,Height=22,Text="SRH RATING • MODE LOCAL v1.16.7",ForeColor=UiText,Font=new Font("Segoe UI Semibold",9,FontStyle.Bold)};
            Label lblRatingHint=new Label{Dock=DockStyle.Top,Height=28,Text="Résultats LMU locaux validés sur SimRace Hub. Aucun badge officiel utilisé dans le profil.",ForeColor=UiMuted,Font=new Font("Segoe UI",7.5f)};
            ComboBox raceOsEcoDelay=new ComboBox{Dock=DockStyle.Top,Height=29,DropDownStyle=ComboBoxStyle.DropDownList,BackColor=UiPanel2,ForeColor=UiText,FlatStyle=FlatStyle.Flat};
            raceOsEcoDelay.Items.Add("RACEOS OFF • aucune synchronisation");
            raceOsEcoDelay.Items.Add("Ancien délai conservé (inactif)");
            // The combo is disabled, and its handler forces any later selection back to index 0.
            // Only the first entry can ever stay selected.
            raceOsEcoDelay.SelectedIndex=0; raceOsEcoDelay.Enabled=false; raceOsEcoDelay.SelectedIndexChanged+=(_,__)=>{ if(raceOsEcoDelay.SelectedIndex>0) raceOsEcoDelay.SelectedIndex=0; };
            Button reimportAllXmlButton=new Button{Dock=DockStyle.Top,Height=33,Text="Réimporter tous mes résultats XML (dossier Results)",BackColor=UiOrange,ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
            // The handler is async, so the window stays responsive while the import awaits.
            reimportAllXmlButton.Click+=async(_,__)=>await ImportAllLmuResultsInFolderAsync();
            ratingPanel.Controls.Add(reimportAllXmlButton);
            ratingPanel.Controls.Add(raceOsEcoDelay);ratingPanel.Controls.Add(lblRatingHint);ratingPanel.Controls.Add(lblRating);
            // The rating block goes in row 10 (152 px) and the broadcast block in row 8 (96 px).
            // The order of these two Add calls does not matter, because the cells are given
            // explicitly.
            settingsGrid.Controls.Add(ratingPanel,0,10);
            settingsGrid.Controls.Add(broadcastPanel,0,8);
            return page;
        }

        private Control BuildUpdatePage()
        {
            Panel page=BuildPageFrame("MISE À JOUR","Updater FULL universel : passage direct vers la dernière version publiée.",out Panel content,false);
            Panel updateCard=new Panel{Dock=DockStyle.Top,Height=180,BackColor=UiPanel,Padding=new Padding(20)};
            updateCard.Paint+=(_,e)=>DrawCardChrome(e.Graphics,updateCard.ClientRectangle,UiOrange,true);
            // The status label is kept in a field so it can be reached after the page is built.
            // Fill with middle-centre alignment centres the two text lines in the card.
            _proUpdatePageStatus=new Label{Dock=DockStyle.Fill,Text="Bridge Pro 1.16.18\nStatut : vérification automatique activée.",ForeColor=UiText,Font=new Font("Segoe UI",10),TextAlign=ContentAlignment.MiddleCenter};
            updateCard.Controls.Add(_proUpdatePageStatus);
            content.Controls.Add(updateCard);
            return page;
        }

        private Control BuildHelpPage()
        {
            Panel page=BuildPageFrame("AIDE / SUPPORT","Accès rapide aux ressources SimRace Hub.",out Panel content,false);
            Panel helpCard=new Panel{Dock=DockStyle.Top,Height=190,BackColor=UiPanel,Padding=new Padding(20)};
            helpCard.Paint+=(_,e)=>DrawCardChrome(e.Graphics,helpCard.ClientRectangle,UiCyan,true);
            Label txt=new Label{Dock=DockStyle.Top,Height=70,Text="Besoin d'aide ? Ouvre SimRace Hub pour accéder au support et à ton compte Bridge.",ForeColor=UiText,Font=new Font("Segoe UI",10)};
            Button open=new Button{Dock=DockStyle.Top,Height=42,Text="Ouvrir SimRace Hub",FlatStyle=FlatStyle.Flat,BackColor=UiPanel2,ForeColor=UiText,Cursor=Cursors.Hand};
            // Shell execution hands the address to the system's default handler. Any failure to
            // start it is swallowed, so the click does nothing instead of throwing.
            open.Click+=(_,__)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://racing-portal.example"){UseShellExecute=true});}catch{}};
            helpCard.Controls.Add(open); helpCard.Controls.Add(txt); content.Controls.Add(helpCard);
            return page;
        }

        private Control BuildLogsPage()
        {
            Panel page=BuildPageFrame("JOURNAL TECHNIQUE","Logs Bridge complets.",out Panel content,false);
            Panel card=new Panel{Dock=DockStyle.Fill,BackColor=UiPanel,Padding=new Padding(12)};
            card.Paint+=(_,e)=>DrawCardChrome(e.Graphics,card.ClientRectangle,UiOrange,true);
            Panel tools=new Panel{Dock=DockStyle.Top,Height=44,BackColor=UiPanel};
            Button clear=new Button{Dock=DockStyle.Right,Width=100,Text="Vider",FlatStyle=FlatStyle.Flat,BackColor=UiPanel2,ForeColor=UiText};
            // Clears both the plain txtLogs box and the coloured view. The null-conditional skips
            // the coloured view if none exists.
            clear.Click+=(_,__)=>{txtLogs.Clear();_proFullLog?.Clear();};
            Button copy=new Button{Dock=DockStyle.Right,Width=100,Text="Copier",FlatStyle=FlatStyle.Flat,BackColor=UiPanel2,ForeColor=UiText};
            // Copies from txtLogs, not from the coloured view. Empty text is skipped, and
            // clipboard exceptions are swallowed.
            copy.Click+=(_,__)=>{try{if(!string.IsNullOrEmpty(txtLogs.Text))Clipboard.SetText(txtLogs.Text);}catch{}};
            // Both buttons dock right. The first one added sits at the far right, so "Vider" is
            // rightmost and "Copier" is to its left.
            tools.Controls.Add(clear); tools.Controls.Add(copy);
            _proFullLog=CreateColorLogBox();
            // Replays at most the last 1200 lines of txtLogs into the coloured box and skips blank
            // lines. The newline is added back because Lines strips it.
            foreach(var line in txtLogs.Lines.TakeLast(1200)) if(!string.IsNullOrWhiteSpace(line)) AppendColoredLogLine(_proFullLog,line+Environment.NewLine);
            card.Controls.Add(_proFullLog); card.Controls.Add(tools); content.Controls.Add(card);
            return page;
        }

        private RichTextBox CreateColorLogBox()
        {
            RichTextBox box=new RichTextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,WordWrap=false,ScrollBars=RichTextBoxScrollBars.Vertical,BorderStyle=BorderStyle.None,BackColor=Color.FromArgb(3,9,15),ForeColor=Color.FromArgb(202,219,236),Font=new Font("Consolas",8.9f,FontStyle.Regular)};
            // The handle is made now: colours given to lines appended before it exists are lost.
            _=box.Handle;
            return box;
        }

        /// <summary>
        /// Appends one line in a colour chosen from its text, then scrolls to the end. Each check
        /// ignores case, and the first matching group wins.
        /// </summary>
        private static void AppendColoredLogLine(RichTextBox box,string line)
        {
            // Caps the text size. Once it passes 120000 characters, only the last 60000 are kept;
            // a 120001-character box, for example, drops to 60000 characters before the new line
            // is added.
            if(box.TextLength>120000)box.Text=box.Text.Substring(box.Text.Length-60000);
            string l=line??string.Empty;
            Color c=Color.FromArgb(202,219,236);
            // Error markers are tested first, so they win over every later group. A line like
            // "BRIDGE_SYNC FAILED" gets the error colour, not the BRIDGE_ colour. Lines that match
            // no group keep the default colour set just above.
            if(l.Contains("_ERR",StringComparison.OrdinalIgnoreCase)||l.Contains("HTTP 422",StringComparison.OrdinalIgnoreCase)||l.Contains("HTTP 500",StringComparison.OrdinalIgnoreCase)||l.Contains("FAILED",StringComparison.OrdinalIgnoreCase)) c=Color.FromArgb(255,108,113);
            else if(l.Contains("DORSANEX_XML_IMPORT_OK",StringComparison.OrdinalIgnoreCase)||l.Contains("_A_JOUR",StringComparison.OrdinalIgnoreCase)||l.Contains("RATING_SYNC_OK",StringComparison.OrdinalIgnoreCase)) c=Color.FromArgb(47,219,148);
            else if(l.Contains("BROADCAST_DIRECTOR_AI",StringComparison.OrdinalIgnoreCase)) c=Color.FromArgb(255,176,83);
            else if(l.Contains("DORSANEX_XML_PROGRESS",StringComparison.OrdinalIgnoreCase)||l.Contains("BRIDGE_",StringComparison.OrdinalIgnoreCase)) c=Color.FromArgb(85,184,255);
            else if(l.Contains("WARNING",StringComparison.OrdinalIgnoreCase)||l.Contains("ignoré",StringComparison.OrdinalIgnoreCase)) c=Color.FromArgb(255,193,91);
            // An empty selection at the very end makes SelectionColor apply to the text appended
            // next and leaves earlier lines untouched.
            box.SelectionStart=box.TextLength;
            box.SelectionLength=0;
            box.SelectionColor=c;
            box.AppendText(l);
            // Resets the insertion colour to the box default, so the next text does not inherit
            // this line's colour.
            box.SelectionColor=box.ForeColor;
            box.SelectionStart=box.TextLength;
            // Moves the caret to the end and scrolls to it, keeping the newest line in view.
            box.ScrollToCaret();
        }

        /// <summary>
        /// A plain, uncoloured log box with the same dark look and font as CreateColorLogBox.
        /// </summary>
        private TextBox CreateLogBox() => new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,BackColor=Color.FromArgb(3,9,15),ForeColor=Color.FromArgb(202,219,236),Font=new Font("Consolas",8.9f,FontStyle.Regular)};
    }
}
