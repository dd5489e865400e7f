/*
 * Provides the dark theme palette and factory methods for the window's buttons, labels and check
 * boxes. CreateMetricCard draws each card's chrome and title, and AddRow stacks caption/value
 * pairs 26 px apart from y = 46, handing them back to the form's label fields through out
 * parameters. Painting helpers draw card outlines, rounded regions and diagonal stripes on event
 * visuals. Button skins load once into a shared cache. The file also holds the car-class naming
 * and sort order used by live timing, and the test that decides whether a site hotlap belongs to
 * the selected simulator.
 */
using System.Drawing.Drawing2D;
using System.IO;
using TalvaVik.Utils;

namespace TalvaVik;

/// <summary>
/// Theme colours, control factories and the legacy dashboard cards shared by every page.
/// </summary>
public partial class MainForm : Form
{
    /// <summary>
    /// The palette is static and shared by every page and every MainForm instance.
    /// </summary>
    private static readonly Color UiBg = Color.FromArgb(8, 10, 18);
    private static readonly Color UiPanel = Color.FromArgb(14, 17, 28);
    private static readonly Color UiPanel2 = Color.FromArgb(20, 24, 36);
    private static readonly Color UiText = Color.FromArgb(230, 236, 245);
    private static readonly Color UiMuted = Color.FromArgb(172, 183, 207);
    private static readonly Color UiBorder = Color.FromArgb(42, 50, 66);
    private static readonly Color UiCyan = Color.FromArgb(94, 218, 255);
    private static readonly Color UiOrange = Color.FromArgb(255, 122, 26);
    private static readonly Color UiGreen = Color.FromArgb(32, 227, 132);
    private static readonly Color UiAmber = Color.FromArgb(255, 210, 64);
    private static readonly Color UiRed = Color.FromArgb(255, 82, 82);

    /// <summary>
    /// Keys ignore case, and a null entry records that a skin file was missing or unreadable, so
    /// the disk is checked only once per name.
    /// </summary>
    private static readonly Dictionary<string, Image?> RacingButtonSkins = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A plain bordered card; unlike CreateMetricCard it has no painted chrome or title.
    /// </summary>
    private Panel CreateCardPanel() => new()
    {
        BackColor = UiPanel,
        ForeColor = UiText,
        BorderStyle = BorderStyle.FixedSingle,
        Margin = new Padding(8),
        Padding = new Padding(16)
    };

    /// <summary>
    /// Primary buttons get an orange fill with no border; secondary ones use the second panel
    /// colour with a 1 px border.
    /// </summary>
    private Button CreateButton(string text, bool primary)
    {
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Color.FromArgb(255, 85, 0) : UiPanel2,
            ForeColor = primary ? Color.White : UiText,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = UiBorder;
        return button;
    }

    /// <summary>
    /// 150 px wide at x = 18, so the key ends at 168, just before the value column that AddRow
    /// places at 170.
    /// </summary>
    private Label CreateKeyLabel(string text) => new()
    {
        Text = text,
        AutoSize = false,
        Size = new Size(150, 22),
        ForeColor = UiMuted,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", 9f, FontStyle.Regular),
        TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// AutoEllipsis cuts long values with an ellipsis instead of letting them run past the fixed 22
    /// px row.
    /// </summary>
    private Label CreateValueLabel(string text) => new()
    {
        Text = text,
        AutoSize = false,
        Size = new Size(240, 22),
        ForeColor = UiText,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true
    };

    private Label CreateSectionLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = UiOrange,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI Black", 10f, FontStyle.Bold)
    };

    /// <summary>
    /// Placed at absolute coordinates; AutoSize sizes the box to its text.
    /// </summary>
    private CheckBox CreateOptionCheckBox(string text, int x, int y) => new()
    {
        Text = text,
        AutoSize = true,
        Location = new Point(x, y),
        ForeColor = UiText,
        // Option boxes sit on the option zones (MakeOptionZone), which are siblings, not parents.
        BackColor = UiPanel2,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
        FlatStyle = FlatStyle.Flat,
        Cursor = Cursors.Hand
    };

    /// <summary>
    /// Fixed-size card with its title in the top strip; content starts around y = 46.
    /// </summary>
    private Panel CreateMetricCard(string title, int width, int height)
    {
        var card = new Panel
        {
            Size = new Size(width, height),
            Margin = new Padding(8),
            BackColor = UiPanel,
            ForeColor = UiText
        };
        // The chrome is redrawn on every paint in the cyan accent.
        card.Paint += (_, e) => DrawCardChrome(e.Graphics, card.ClientRectangle, UiCyan, false);
        var caption = CreateSectionLabel(title);
        // The title sits at y = 16, which is why the content rows start at y = 46.
        caption.Location = new Point(18, 16);
        card.Controls.Add(caption);
        return card;
    }

    /// <summary>
    /// Adds a caption/value pair at y and moves y down one 26 px row.
    /// </summary>
    private void AddRow(Panel card, out Label key, out Label value, string caption, ref int y)
    {
        key = CreateKeyLabel(caption);
        key.Location = new Point(18, y);
        value = CreateValueLabel("--");
        value.Location = new Point(170, y);
        // The value ends 18 px from the card's right edge (170 + 18 = 188). For example, a 430 px
        // card gives 242 px, and the width never drops below 60.
        value.Width = Math.Max(60, card.Width - 188);
        // The right anchor makes the value stretch when the card is resized.
        value.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(key);
        card.Controls.Add(value);
        y += 26;
    }

    private Panel CreateLinksCard()
    {
        // Card height is 62 plus 26 per row, where 62 = the 46 px start plus 16 px below the rows;
        // six rows give 218 px. The multiplier must match the number of AddRow calls, or rows are
        // clipped or space is left empty.
        Panel card = CreateMetricCard("LIAISONS SITE", 430, 62 + 6 * 26);
        int y = 46;
        AddRow(card, out lblRaceLive, out lblRaceLiveValue, "RaceLive", ref y);
        AddRow(card, out lblRaceLiveMsg, out lblRaceLiveMsgValue, "Message RaceLive", ref y);
        AddRow(card, out lblTelemetryLink, out lblTelemetryLinkValue, "Télémétrie", ref y);
        AddRow(card, out lblTelemetryMsg, out lblTelemetryMsgValue, "Message télémétrie", ref y);
        AddRow(card, out lblSite, out lblSiteValue, "Site", ref y);
        AddRow(card, out lblUpload, out lblUploadValue, "Dernier envoi", ref y);
        return card;
    }

    private Panel CreateDriverCarCard()
    {
        // Eight rows give 62 + 8 × 26 = 270 px.
        Panel card = CreateMetricCard("PILOTE / VOITURE", 430, 62 + 8 * 26);
        int y = 46;
        AddRow(card, out lblDriver, out lblDriverValue, "Pilote", ref y);
        AddRow(card, out lblTeam, out lblTeamValue, "Équipe", ref y);
        AddRow(card, out lblCarDisplay, out lblCarDisplayValue, "Voiture", ref y);
        AddRow(card, out lblCar, out lblCarValue, "Véhicule", ref y);
        AddRow(card, out lblModel, out lblModelValue, "Modèle", ref y);
        AddRow(card, out lblClass, out lblClassValue, "Catégorie", ref y);
        AddRow(card, out lblCarNumber, out lblCarNumberValue, "Numéro", ref y);
        AddRow(card, out lblPosition, out lblPositionValue, "Position", ref y);
        return card;
    }

    private Panel CreateCurrentLapCard()
    {
        Panel card = CreateMetricCard("TOUR EN COURS", 430, 62 + 9 * 26);
        int y = 46;
        AddRow(card, out lblLapNumber, out lblLapNumberValue, "Tour", ref y);
        AddRow(card, out lblCurrentSector, out lblCurrentSectorValue, "Secteur", ref y);
        AddRow(card, out lblHasTelemetry, out lblHasTelemetryValue, "Télémétrie", ref y);
        AddRow(card, out lblState, out lblStateValue, "État du tour", ref y);
        AddRow(card, out lblTimeIntoLap, out lblTimeIntoLapValue, "Temps dans le tour", ref y);
        AddRow(card, out lblEstimatedLap, out lblEstimatedLapValue, "Tour estimé", ref y);
        AddRow(card, out lblLiveSector1, out lblLiveSector1Value, "S1 en cours", ref y);
        AddRow(card, out lblLiveSector2, out lblLiveSector2Value, "S2 en cours", ref y);
        AddRow(card, out lblLiveSector3, out lblLiveSector3Value, "S3 en cours", ref y);
        return card;
    }

    private Panel CreateLapTimesCard()
    {
        Panel card = CreateMetricCard("TEMPS AU TOUR", 430, 62 + 9 * 26);
        int y = 46;
        AddRow(card, out lblLap, out lblLapValue, "Dernier tour", ref y);
        AddRow(card, out lblBest, out lblBestValue, "Meilleur tour", ref y);
        AddRow(card, out lblSector1, out lblSector1Value, "Secteur 1", ref y);
        AddRow(card, out lblSector2, out lblSector2Value, "Secteur 2", ref y);
        AddRow(card, out lblSector3, out lblSector3Value, "Secteur 3", ref y);
        AddRow(card, out lblGapAhead, out lblGapAheadValue, "Écart devant", ref y);
        AddRow(card, out lblGapBehind, out lblGapBehindValue, "Écart derrière", ref y);
        AddRow(card, out lblPlaceAhead, out lblPlaceAheadValue, "Écart place devant", ref y);
        AddRow(card, out lblPlaceBehind, out lblPlaceBehindValue, "Écart place derrière", ref y);
        return card;
    }

    private Panel CreateVehicleCard()
    {
        // Eleven rows give 348 px, making this the second tallest card after the twelve-row energy
        // card.
        Panel card = CreateMetricCard("VÉHICULE", 430, 62 + 11 * 26);
        int y = 46;
        AddRow(card, out lblSpeed, out lblSpeedValue, "Vitesse", ref y);
        AddRow(card, out lblGear, out lblGearValue, "Rapport", ref y);
        AddRow(card, out lblRpm, out lblRpmValue, "Régime", ref y);
        AddRow(card, out lblWater, out lblWaterValue, "Eau", ref y);
        AddRow(card, out lblOil, out lblOilValue, "Huile", ref y);
        AddRow(card, out lblThrottle, out lblThrottleValue, "Accélérateur", ref y);
        AddRow(card, out lblBrake, out lblBrakeValue, "Frein", ref y);
        AddRow(card, out lblSteering, out lblSteeringValue, "Direction", ref y);
        AddRow(card, out lblClutch, out lblClutchValue, "Embrayage", ref y);
        AddRow(card, out lblFrontCompound, out lblFrontCompoundValue, "Pneus avant", ref y);
        AddRow(card, out lblRearCompound, out lblRearCompoundValue, "Pneus arrière", ref y);
        return card;
    }

    private Panel CreateEnergyCard()
    {
        Panel card = CreateMetricCard("CARBURANT / ÉNERGIE", 430, 62 + 12 * 26);
        int y = 46;
        AddRow(card, out lblFuel, out lblFuelValue, "Carburant", ref y);
        AddRow(card, out lblFuelCap, out lblFuelCapValue, "Capacité", ref y);
        AddRow(card, out lblFuelFrac, out lblFuelFracValue, "Niveau", ref y);
        AddRow(card, out lblBattery, out lblBatteryValue, "Batterie", ref y);
        AddRow(card, out lblSoc, out lblSocValue, "État de charge", ref y);
        AddRow(card, out lblVirtualEnergy, out lblVirtualEnergyValue, "Énergie virtuelle", ref y);
        AddRow(card, out lblRegen, out lblRegenValue, "Régénération", ref y);
        AddRow(card, out lblAbs, out lblAbsValue, "ABS", ref y);
        AddRow(card, out lblTc, out lblTcValue, "TC", ref y);
        AddRow(card, out lblDrs, out lblDrsValue, "DRS", ref y);
        AddRow(card, out lblLimiter, out lblLimiterValue, "Limiteur", ref y);
        AddRow(card, out lblLimiterAvail, out lblLimiterAvailValue, "Limiteur dispo", ref y);
        return card;
    }

    private Panel CreateWeatherCard()
    {
        Panel card = CreateMetricCard("MÉTÉO", 430, 62 + 9 * 26);
        int y = 46;
        AddRow(card, out lblRain, out lblRainValue, "Pluie", ref y);
        AddRow(card, out lblWetness, out lblWetnessValue, "Humidité piste", ref y);
        AddRow(card, out lblWindSpeed, out lblWindSpeedValue, "Vent", ref y);
        AddRow(card, out lblWindDirection, out lblWindDirectionValue, "Direction vent", ref y);
        AddRow(card, out lblWindVector, out lblWindVectorValue, "Provenance vent", ref y);
        AddRow(card, out lblAmbient, out lblAmbientValue, "Air", ref y);
        AddRow(card, out lblTrackTemp, out lblTrackTempValue, "Piste", ref y);
        AddRow(card, out lblCloud, out lblCloudValue, "Nuages", ref y);
        AddRow(card, out lblTimeOfDay, out lblTimeOfDayValue, "Heure en jeu", ref y);
        return card;
    }

    private Panel CreateTrackRulesCard()
    {
        Panel card = CreateMetricCard("PISTE / RÈGLES", 430, 62 + 9 * 26);
        int y = 46;
        AddRow(card, out lblGrip, out lblGripValue, "Grip", ref y);
        AddRow(card, out lblYellow, out lblYellowValue, "Drapeau jaune", ref y);
        AddRow(card, out lblSessionRemaining, out lblSessionRemainingValue, "Temps restant", ref y);
        AddRow(card, out lblPitState, out lblPitStateValue, "État stand", ref y);
        AddRow(card, out lblInPits, out lblInPitsValue, "Dans les stands", ref y);
        AddRow(card, out lblInGarage, out lblInGarageValue, "Au garage", ref y);
        AddRow(card, out lblQual, out lblQualValue, "Qualification", ref y);
        AddRow(card, out lblAttack, out lblAttackValue, "Attack mode", ref y);
        AddRow(card, out lblMaxPlayers, out lblMaxPlayersValue, "Joueurs max", ref y);
        return card;
    }

    private void AddProGlobalStatPart(string text, Color color, bool bold)
    {
        // Nothing is added while the stats line does not exist yet; the 4 px right margin spaces
        // consecutive parts.
        _proSiteStatsLine?.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 8.6f, bold ? FontStyle.Bold : FontStyle.Regular),
            Margin = new Padding(0, 0, 4, 0)
        });
    }

    /// <summary>
    /// Card outline in the accent colour. The paint arguments do not carry the card size, so the
    /// outline is drawn only on paints that start at the card origin (full repaints); paints for
    /// transparent children start at the child's position and cannot reach the outline anyway.
    /// </summary>
    private void DrawActiveCardBorder(PaintEventArgs e, Color accent)
    {
        var r = e.ClipRectangle;
        // Paints that are 32 px or smaller in either dimension are skipped as well, which leaves
        // room for the 15 px corner radius.
        if (r.X != 0 || r.Y != 0 || r.Width <= 32 || r.Height <= 32) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width and height are reduced by one so the 1 px outline stays inside the clip rectangle.
        using var path = RoundedRectSite(new Rectangle(0, 0, r.Width - 1, r.Height - 1), 15);
        using var border = new Pen(Color.FromArgb(150, accent), 1f);
        e.Graphics.DrawPath(border, path);
        using var top = new Pen(accent, 2f);
        // The top accent runs from x = 16 to at most x = 76. A 300 px card gets 16 to 76, and a 80
        // px card only 16 to 64.
        e.Graphics.DrawLine(top, 16, 1, Math.Min(r.Width - 16, 76), 1);
    }

    /// <summary>
    /// Uses Assets/UiTheme/&lt;skinFile&gt; as the button face when the file exists; racing buttons keep
    /// their own hover look (see StabilizeFlatButtonHoverRecursive).
    /// </summary>
    private void ApplyRacingButtonSkin(Button button, string skinFile)
    {
        if (!RacingButtonSkins.TryGetValue(skinFile, out var skin))
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "UiTheme", skinFile);
            try
            {
                if (File.Exists(path))
                {
                    using var raw = Image.FromFile(path);
                    // The image is copied into a new Bitmap and the loaded one disposed, so the
                    // file is not kept open while the skin is in use.
                    skin = new Bitmap(raw);
                }
            }
            catch
            {
                // Any load error is cached as null, and the button keeps its normal look.
                skin = null;
            }
            RacingButtonSkins[skinFile] = skin;
        }

        // Unskinned buttons are left unchanged and are not registered in _proRacingButtons.
        if (skin is null) return;
        button.BackgroundImage = skin;
        button.BackgroundImageLayout = ImageLayout.Stretch;
        _proRacingButtons.Add(button);
    }

    private Button CreateUpcomingRaceTabButton(string text, string key)
    {
        var button = new Button
        {
            Text = text,
            Tag = key,
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 0, 3, 0),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 8.4f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        // The click records the tab key, restyles the tab buttons and, when a feed has already
        // arrived, re-renders the list from that last feed.
        button.Click += (_, _) =>
        {
            _proUpcomingRaceTabKey = key;
            UpdateUpcomingRaceTabButtons();
            // rFactor 2 has no schedule in the LMU feed; the list keeps its placeholder then.
            if (_proHomeDynamicLastFeed != null && CurrentProSimulatorGame != "rf2")
                RenderUpcomingRacesFromActiveTab(_proHomeDynamicLastFeed);
        };
        return button;
    }

    private void StyleUpcomingRaceTabButton(Button? button, string key, Color accent)
    {
        if (button == null || button.IsDisposed) return;
        // The active tab is chosen by comparing keys without regard to case; the active one gets a
        // tinted background, an accent text colour and an accent border.
        bool active = string.Equals(_proUpcomingRaceTabKey, key, StringComparison.OrdinalIgnoreCase);
        button.BackColor = active ? BlendOpaque(UiPanel, accent, 0.22) : UiPanel2;
        button.ForeColor = active ? accent : UiMuted;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = active ? accent : UiBorder;
    }

    private static void ApplyRoundedRegion(Control control, int radius)
    {
        // Runs now and again on every resize. When the control is no larger than twice the radius
        // in either dimension, the previous region is kept, so a radius of 8 needs more than 16 px
        // both ways.
        void Apply()
        {
            if (control.Width <= radius * 2 || control.Height <= radius * 2) return;
            using var path = RoundedRect(new Rectangle(0, 0, control.Width, control.Height), radius);
            control.Region = new Region(path);
        }
        Apply();
        control.Resize += (_, _) => Apply();
    }

    /// <summary>
    /// Makes the whole tile clickable: it opens the event page carried in the tile's Tag, or the
    /// events list when the tile carries none.
    /// </summary>
    private void WireEventTileClick(Control tile)
    {
        void Open(object? sender, EventArgs e)
        {
            // The Tag is read at click time, so a tile whose Tag changes later opens the new
            // target. A Tag not starting with http opens the events list.
            var url = (tile.Tag as string ?? string.Empty).Trim();
            OpenExternalUrl(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : "https://racing-portal.example/events/");
        }
        // Click is hooked on the tile and on every child present at wiring time; children added
        // afterwards are not wired.
        void Wire(Control control)
        {
            control.Click += Open;
            foreach (Control child in control.Controls) Wire(child);
        }
        Wire(tile);
    }

    /// <summary>
    /// Thin diagonal accent stripes on the right of an event visual, fading toward the left.
    /// Called from the visual's Paint handler, which does not pass its Graphics.
    /// </summary>
    private static void PaintPerformancePattern(Control visual, Color accent)
    {
        // Too small or disposed visuals are left unpainted.
        if (visual.Width < 8 || visual.Height < 8 || visual.IsDisposed) return;
        using var g = visual.CreateGraphics();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = visual.Width, h = visual.Height;
        // Lines start every 9 px from the middle and run down-left to (x − h, h), so starts beyond
        // the right edge still cross the lower part of the visual.
        for (int x = w / 2; x < w + h; x += 9)
        {
            // Alpha rises from 0 at the middle toward 60. For a 200 × 100 visual: x = 100 gives 0,
            // x = 280 gives 180 × 60 / 200 = 54, and the last line at x = 298 gives 59.
            int alpha = Math.Max(0, Math.Min(60, (x - w / 2) * 60 / Math.Max(1, w / 2 + h)));
            using var pen = new Pen(Color.FromArgb(alpha, accent), 2f);
            g.DrawLine(pen, x, 0, x - h, h);
        }
        // A solid 2 px accent strip is drawn along the bottom edge.
        using var bottom = new SolidBrush(Color.FromArgb(140, accent));
        g.FillRectangle(bottom, 0, h - 2, w, 2);
    }

    /// <summary>
    /// Both helpers return the same path from HudPanel.RoundedRect.
    /// </summary>
    private static GraphicsPath RoundedRect(Rectangle bounds, int radius) => HudPanel.RoundedRect(bounds, radius);

    private static GraphicsPath RoundedRectSite(Rectangle bounds, int radius) => HudPanel.RoundedRect(bounds, radius);

    /// <summary>
    /// One name per car class, so "Hypercar", "HY", "LMH" and "LMDH" rows group together; the
    /// names keep the words that the class colour and badge lookups recognise.
    /// </summary>
    internal static string CleanLiveTimingCategory(string? category)
    {
        // Null becomes empty. Empty input gives AUTRE, and any key not listed keeps its trimmed
        // text in upper case.
        var raw = (category ?? string.Empty).Trim();
        return NormalizeCategoryBadgeKey(raw) switch
        {
            "hy" => "HYPERCAR",
            "lmp2plus" => "LMP2+",
            "lmp2" => "LMP2",
            "lmp3" => "LMP3",
            "gt3" => "LMGT3",
            "gte" => "GTE",
            _ => raw.Length == 0 ? "AUTRE" : raw.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Fastest classes first; any other class sorts after the known ones.
    /// </summary>
    internal static int LiveTimingCategorySortKey(string category) => category switch
    {
        "HYPERCAR" => 0,
        "LMP2+" => 1,
        "LMP2" => 2,
        "LMP3" => 3,
        "GTE" => 4,
        "LMGT3" => 5,
        "AUTRE" => 99,
        _ => 50
    };

    /// <summary>
    /// True when a hotlap from the site feed belongs to the simulator shown in the app (laps
    /// without a game count as LMU, like the feed parser labels them).
    /// </summary>
    private bool IsProGameHotlap(string game)
    {
        var value = (game ?? string.Empty).Trim().ToLowerInvariant();
        // Any value containing rf2 or rfactor counts as rFactor 2; everything else, including
        // empty, counts as LMU.
        var lapGame = value.Contains("rf2") || value.Contains("rfactor") ? "rf2" : "lmu";
        // The match is exact, so it holds only when CurrentProSimulatorGame is that lowercase id.
        return lapGame == CurrentProSimulatorGame;
    }

    private Panel BuildPageFrame(string title, string subtitle, out Panel body, bool scrollable, bool showBack = false)
    {
        // Builds the frame through the overload without a scroll flag, then sets only whether the
        // body scrolls.
        var frame = BuildPageFrame(title, subtitle, out body, showBack);
        body.AutoScroll = scrollable;
        return frame;
    }
}
