/*
 * Turns a dictionary of theme tokens, mapping token names to color strings, into WPF brushes and
 * pushes them into the running UI. Apply first hands the tokens to GameThemeContext, then writes
 * solid and gradient brushes into the application resources under fixed keys. ApplyToBoard then
 * recolors named elements inside a GameBoard directly and forwards the tokens to its money tree
 * and question board controls; given null tokens, it reads GameThemeContext.Tokens instead. Every
 * color passes through TryParseColor, so a missing or unparseable token simply leaves the existing
 * resource or property untouched.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using WerWirdMillionaer.Controls;

namespace WerWirdMillionaer.UI;

/// <summary>
/// Stateless helper: all work happens on the calling thread against Application.Current and the
/// board passed in, so calls are expected on the UI thread that owns those objects.
/// </summary>
public static class ServerThemeApplier
{
    /// <summary>
    /// Pairs of token name and application resource key, applied in array order. A token may feed
    /// several keys: "money_tree_text" sets three keys, and "money_tree_active",
    /// "shell_status_success" and "shell_status_danger" two each. Each pair gets its own new
    /// SolidColorBrush.
    /// </summary>
    private static readonly (string Token, string Key)[] DirectBrushMappings =
    [
        ("stage_background", "GameBackgroundBrush"),
        ("board_background", "BoardBackgroundBrush"),
        ("answer_border", "BoardBorderBrush"),
        ("question_foreground", "BoardQuestionForegroundBrush"),
        ("answer_foreground", "BoardAnswerForegroundBrush"),
        ("money_tree_text", "BoardAnswerLabelForegroundBrush"),
        ("answer_label_background", "BoardAnswerLabelBackgroundBrush"),
        ("answer_label_diamond_border", "BoardAnswerLabelDiamondBorderBrush"),
        ("divider_line", "DividerLineBrush"),
        ("payout_amount", "PayoutAmountBrush"),
        ("overlay_background", "OverlayBackgroundBrush"),
        ("overlay_border", "OverlayBorderBrush"),
        ("overlay_foreground", "OverlayForegroundBrush"),
        ("audience_panel_border", "AudiencePanelBorderBrush"),
        ("audience_panel_background", "AudiencePanelBackgroundBrush"),
        ("audience_grid_line", "AudienceGridLineBrush"),
        ("audience_label", "AudienceLabelBrush"),
        ("phone_tv_glow_outer", "PhoneTvGlowOuterBrush"),
        ("phone_tv_glow_inner", "PhoneTvGlowInnerBrush"),
        ("phone_tv_ring", "PhoneTvRingBrush"),
        ("phone_tv_countdown_foreground", "PhoneTvCountdownForegroundBrush"),
        ("audience_slot_border", "AudienceSlotBorderBrush"),
        ("audience_bar_fill", "AudienceBarFillBrush"),
        ("answer_locked_background", "AnswerLockedBackgroundBrush"),
        ("answer_locked_foreground", "AnswerLockedForegroundBrush"),
        ("answer_correct_background", "AnswerCorrectBackgroundBrush"),
        ("answer_correct_foreground", "AnswerCorrectForegroundBrush"),
        ("answer_wrong_background", "AnswerWrongBackgroundBrush"),
        ("answer_wrong_foreground", "AnswerWrongForegroundBrush"),
        ("ad_break_background", "AdBreakBackgroundBrush"),
        ("kpi_qaway_background", "KpiQawayBackgroundBrush"),
        ("kpi_qaway_border", "KpiQawayBorderBrush"),
        ("kpi_stop_background", "KpiStopBackgroundBrush"),
        ("kpi_stop_border", "KpiStopBorderBrush"),
        ("kpi_correct_background", "KpiCorrectBackgroundBrush"),
        ("kpi_correct_border", "KpiCorrectBorderBrush"),
        ("kpi_wrong_background", "KpiWrongBackgroundBrush"),
        ("kpi_wrong_border", "KpiWrongBorderBrush"),
        ("kpi_delta_background", "KpiDeltaBackgroundBrush"),
        ("kpi_delta_border", "KpiDeltaBorderBrush"),
        ("kpi_foreground", "KpiForegroundBrush"),
        ("lock_indicator_correct", "LockIndicatorCorrectBrush"),
        ("lock_indicator_wrong", "LockIndicatorWrongBrush"),
        ("lock_indicator_border", "LockIndicatorBorderBrush"),
        ("lock_indicator_foreground", "LockIndicatorForegroundBrush"),
        ("moderator_hint_foreground", "ModeratorHintForegroundBrush"),
        ("ad_prompt_foreground", "AdPromptForegroundBrush"),
        ("lifeline_used_overlay", "LifelineUsedOverlayBrush"),
        ("lifeline_disabled_overlay", "LifelineDisabledOverlayBrush"),
        ("lifeline_unavailable_border", "LifelineUnavailableBorderBrush"),
        ("lifeline_unavailable_background", "LifelineUnavailableBackgroundBrush"),
        ("lifeline_unavailable_border_dim", "LifelineUnavailableBorderDimBrush"),
        ("lifeline_shortcut_background", "LifelineShortcutBackgroundBrush"),
        ("ad_teaser_panel_bg_strong", "AdTeaserPanelBgStrongBrush"),
        ("ad_teaser_panel_bg", "AdTeaserPanelBgBrush"),
        ("ad_teaser_foreground", "AdTeaserForegroundBrush"),
        ("lifeline_icon_primary", "LifelineIconPrimaryBrush"),
        ("lifeline_icon_secondary", "LifelineIconSecondaryBrush"),
        ("lifeline_icon_highlight", "LifelineIconHighlightBrush"),
        ("lifeline_icon_foreground", "LifelineIconForegroundBrush"),
        ("joker_border", "FfSlotBorderBrush"),
        ("money_tree_text", "FfSlotForegroundBrush"),
        ("lifeline_button_background", "LifelineBackgroundBrush"),
        ("lifeline_button_border", "LifelineBorderBrush"),
        ("lifeline_button_icon", "LifelineIconBrush"),
        ("lifeline_used_accent", "LifelineUsedBrush"),
        ("lifeline_icon_accent", "LifelineGoldBrush"),
        ("money_tree_outer_background", "MoneyTreeOuterBackgroundBrush"),
        ("money_tree_outer_border", "MoneyTreeOuterBorderBrush"),
        ("money_tree_background", "MoneyDeepBlue"),
        ("money_tree_active", "MoneyOrange"),
        ("money_tree_active", "MoneyWonBg"),
        ("money_tree_active_text", "MoneyWonText"),
        ("money_tree_text", "MoneyTreeNormalBrush"),
        ("money_tree_safety_text", "MoneyWhite"),
        ("money_tree_won_border", "MoneyWonBorder"),
        ("shell_window_bg", "ShellWindowBackgroundBrush"),
        ("shell_card", "ShellCardBrush"),
        ("shell_card_border", "ShellCardBorderBrush"),
        ("shell_text", "ShellTextBrush"),
        ("shell_muted", "ShellMutedBrush"),
        ("shell_gold", "ShellGoldBrush"),
        ("shell_gold_dim", "ShellGoldDimBrush"),
        ("shell_accent", "ShellAccentBrush"),
        ("shell_field_bg", "ShellFieldBgBrush"),
        ("shell_button_secondary", "ShellButtonSecondaryBrush"),
        ("shell_mode_card_bg", "ShellModeCardBgBrush"),
        ("shell_mode_card_hover", "ShellModeCardHoverBrush"),
        ("shell_mode_card_surface", "ShellModeCardSurfaceBrush"),
        ("shell_mode_card_surface_border", "ShellModeCardSurfaceBorderBrush"),
        ("shell_mode_icon_background", "ShellModeIconBackgroundBrush"),
        ("shell_mode_icon_border", "ShellModeIconBorderBrush"),
        ("shell_mode_arrow_background", "ShellModeArrowBackgroundBrush"),
        ("shell_header_background", "ShellHeaderBackgroundBrush"),
        ("shell_header_border", "ShellHeaderBorderBrush"),
        ("shell_subtitle_foreground", "ShellSubtitleForegroundBrush"),
        ("shell_footer_muted", "ShellFooterMutedBrush"),
        ("shell_panel_inset", "ShellPanelInsetBrush"),
        ("shell_primary_button_text", "ShellPrimaryButtonTextBrush"),
        ("shell_status_success", "ShellStatusSuccessBrush"),
        ("shell_status_success", "ShellSuccessBrush"),
        ("shell_status_danger", "ShellStatusDangerBrush"),
        ("shell_status_danger", "ShellDangerBrush"),
        ("shell_status_muted", "ShellStatusMutedBrush"),
        ("shell_progress_inactive", "ShellProgressInactiveBrush"),
    ];

    /// <summary>
    /// Takes effect only for elements that look these keys up dynamically; resources already
    /// resolved once keep their old brush.
    /// </summary>
    public static void Apply(IReadOnlyDictionary<string, string> tokens)
    {
        // A null or empty dictionary changes nothing, not even the shared GameThemeContext tokens.
        if (tokens == null || tokens.Count == 0)
        {
            return;
        }

        // Runs before the Application.Current check, so the shared token context is updated even
        // when no WPF application exists and no resources can be written.
        GameThemeContext.ApplyTokens(tokens);

        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        // Each mapping stands alone: a missing or unparseable token skips only its own key and
        // leaves the previous brush in place.
        foreach (var mapping in DirectBrushMappings)
        {
            if (tokens.TryGetValue(mapping.Token, out var raw) && TryCreateBrush(raw, out var brush))
            {
                app.Resources[mapping.Key] = brush;
            }
        }

        // The board gradient is built separately because it is derived from one or more base
        // colors rather than copied from a single token.
        if (TryCreateBoardGradient(tokens, out var gradient))
        {
            app.Resources["BoardBackgroundGradientBrush"] = gradient;
        }

        // All three stage tokens must be present and parse; if any one fails, ShellStageMeshBrush
        // is not replaced. The gradient runs diagonally from the top-left to the bottom-right
        // corner, with the middle color at 45 percent.
        if (tokens.TryGetValue("shell_stage_gradient_start", out var shellStart)
            && tokens.TryGetValue("shell_stage_gradient_mid", out var shellMid)
            && tokens.TryGetValue("shell_stage_gradient_end", out var shellEnd)
            && TryParseColor(shellStart, out var shellStartColor)
            && TryParseColor(shellMid, out var shellMidColor)
            && TryParseColor(shellEnd, out var shellEndColor))
        {
            app.Resources["ShellStageMeshBrush"] = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(shellStartColor, 0.0),
                    new GradientStop(shellMidColor, 0.45),
                    new GradientStop(shellEndColor, 1.0),
                },
            };
        }

        // Both gold tokens are required; "shell_gold_gradient_end" is optional.
        if (tokens.TryGetValue("shell_gold", out var shellGoldText)
            && tokens.TryGetValue("shell_gold_dim", out var shellGoldDimText)
            && TryParseColor(shellGoldText, out var shellGold)
            && TryParseColor(shellGoldDimText, out var shellGoldDim))
        {
            // Without a usable end color the gradient ends on plain shell gold, so it runs dim,
            // gold, gold.
            var shellGoldEnd = tokens.TryGetValue("shell_gold_gradient_end", out var shellGoldEndText)
                && TryParseColor(shellGoldEndText, out var parsedShellGoldEnd)
                ? parsedShellGoldEnd
                : shellGold;
            app.Resources["ShellGoldGradientBrush"] = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop(shellGoldDim, 0),
                    new GradientStop(shellGold, 0.45),
                    new GradientStop(shellGoldEnd, 1),
                },
            };
            // Both ends use the gold RGB with alpha 0, so the shimmer fades in from transparent,
            // peaks between 35 and 55 percent, and fades out again rather than showing hard edges.
            app.Resources["ShellHeaderShimmerBrush"] = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, shellGold.R, shellGold.G, shellGold.B), 0),
                    new GradientStop(shellGold, 0.35),
                    new GradientStop(shellGoldEnd, 0.55),
                    new GradientStop(Color.FromArgb(0, shellGold.R, shellGold.G, shellGold.B), 1),
                },
            };
        }
    }

    /// <summary>
    /// Works on the board's own elements, found by name through FindName or by walking the visual
    /// tree. Names that are absent or of an unexpected type are skipped silently.
    /// </summary>
    public static void ApplyToBoard(GameBoard board, IReadOnlyDictionary<string, string>? tokens)
    {
        if (board == null)
        {
            return;
        }
        // Null tokens mean "use the shared context", so calling Apply before this with null tokens
        // themes the board from the same set.
        tokens ??= GameThemeContext.Tokens;
        if (tokens.Count == 0)
        {
            return;
        }

        // "stage_background" is set directly on the board as well as in the application resource.
        if (TryCreateBrush(tokens, "stage_background", out var stageBg))
        {
            board.Background = stageBg;
        }

        // These helpers each touch different named elements, so their order only matters where two
        // of them write the same property; here the AudiencePanel border brush and background are
        // set by different calls.
        ApplyPayoutOverlay(board, tokens);
        ApplyAudiencePanel(board, tokens);
        ApplyPhoneTvCountdown(board, tokens);
        ApplyOverlayTexts(board, tokens);
        // Extra keys act as fallbacks: AudiencePanel takes "audience_panel_background" if it
        // parses, otherwise "stage_background".
        SetNamedBorder(board, "FastestFingerInputOverlay", tokens, "board_background");
        SetNamedBorder(board, "FastestFingerRevealOverlay", tokens, "board_background");
        SetNamedBorder(board, "FastestFingerResultOverlay", tokens, "overlay_background");
        SetNamedBorder(board, "LifelineOverlay", tokens, "overlay_background");
        SetNamedBorder(board, "AudiencePanel", tokens, "audience_panel_background", "stage_background");
        SetNamedBorder(board, "FFRevealCenterPanel", tokens, "board_background");

        // FastestFingerRevealOverlay is left out of this list, so it keeps its existing border
        // brush.
        if (TryCreateBrush(tokens, "overlay_border", out var overlayBorder))
        {
            SetBorderBrush(board, "LifelineOverlay", overlayBorder);
            SetBorderBrush(board, "FastestFingerInputOverlay", overlayBorder);
            SetBorderBrush(board, "FastestFingerResultOverlay", overlayBorder);
        }

        // Runs after the named overlays are set; it matches chips by layout values rather than by
        // name.
        ApplyLifelineChipColors(board, tokens);
        ApplyFastFingerSlots(board, tokens);

        // Any exception thrown by either control's ApplyTheme is caught and dropped, so
        // ApplyToBoard still returns normally after the earlier recoloring.
        try
        {
            board.MoneyTreeViewControl?.ApplyTheme(tokens);
            board.QuestionBoardControl?.ApplyTheme(tokens);
        }
        catch
        {
        }
    }

    /// <summary>Solid color brush from a color string, or null if it cannot be parsed.</summary>
    public static Brush? CreateBrush(string raw) =>
        TryCreateBrush(raw, out var brush) ? brush : null;

    /// <summary>
    /// Accepts anything WPF's ColorConverter understands, such as named colors or hex forms like
    /// #RRGGBB and #AARRGGBB, after trimming whitespace. Returns false and a default color on
    /// failure.
    /// </summary>
    public static bool TryParseColor(string raw, out Color color)
    {
        // Set first so the out value is defined on every failure path.
        color = default;
        try
        {
            // A null raw throws on Trim and a malformed string throws inside the converter; both
            // land in the empty catch and end as false.
            var converted = ColorConverter.ConvertFromString(raw.Trim());
            if (converted is Color parsed)
            {
                color = parsed;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Only the foreground of the countdown text is themed; a missing element or token leaves it as
    /// is.
    /// </summary>
    private static void ApplyPhoneTvCountdown(GameBoard board, IReadOnlyDictionary<string, string> tokens)
    {
        if (board.FindName("PhoneTvCountdownText") is not System.Windows.Controls.TextBlock countdownText)
        {
            return;
        }

        if (TryCreateBrush(tokens, "phone_tv_countdown_foreground", out var foreground))
        {
            countdownText.Foreground = foreground;
        }
    }

    /// <summary>
    /// Themes the audience-vote panel: border, grid lines, label texts and the four bars.
    /// </summary>
    private static void ApplyAudiencePanel(GameBoard board, IReadOnlyDictionary<string, string> tokens)
    {
        if (TryCreateBrush(tokens, "audience_panel_border", out var panelBorder))
        {
            SetBorderBrush(board, "AudiencePanel", panelBorder);
        }

        // The walk reaches only elements currently in the visual tree under AudienceGridLines.
        if (TryCreateBrush(tokens, "audience_grid_line", out var gridLine)
            && board.FindName("AudienceGridLines") is DependencyObject gridRoot)
        {
            WalkBorders(gridRoot, border =>
            {
                // Only borders with a bottom edge at least 1 thick count as grid lines; borders
                // with no bottom edge are left alone.
                if (border.BorderThickness.Bottom >= 1)
                {
                    border.BorderBrush = gridLine;
                }
            });
        }

        // "overlay_foreground" takes precedence; "audience_label" is used only when that token is
        // missing or unparseable. The second call reuses labelBrush and overwrites the Transparent
        // left by the first.
        if (TryCreateBrush(tokens, "overlay_foreground", out var labelBrush)
            || TryCreateBrush(tokens, "audience_label", out labelBrush))
        {
            if (board.FindName("AudienceAxisLabels") is System.Windows.Controls.TextBlock axisLabels)
            {
                axisLabels.Foreground = labelBrush;
                foreach (var inline in axisLabels.Inlines)
                {
                    if (inline is System.Windows.Documents.Run run)
                    {
                        run.Foreground = labelBrush;
                    }
                }
            }

            // Only elements that are TextBlocks receive the label brush.
            foreach (var name in new[] { "AudiencePctA", "AudiencePctB", "AudiencePctC", "AudiencePctD" })
            {
                if (board.FindName(name) is System.Windows.Controls.TextBlock pctText)
                {
                    pctText.Foreground = labelBrush;
                }
            }
        }

        // A bar may be either a Border or a Rectangle. Without a usable "audience_bar_fill" token,
        // each bar is reset to a fixed fallback color, so unlike other elements the bars do not
        // keep their earlier brush.
        foreach (var name in new[] { "AudienceBarA", "AudienceBarB", "AudienceBarC", "AudienceBarD" })
        {
            if (board.FindName(name) is System.Windows.Controls.Border barBorder)
            {
                barBorder.Background = TryCreateBrush(tokens, "audience_bar_fill", out var barFill)
                    ? barFill
                    : new SolidColorBrush(Color.FromRgb(0xD8, 0x9A, 0x00));
            }
            else if (board.FindName(name) is System.Windows.Shapes.Rectangle barRect)
            {
                barRect.Fill = TryCreateBrush(tokens, "audience_bar_fill", out var barFill)
                    ? barFill
                    : new SolidColorBrush(Color.FromRgb(0xD8, 0x9A, 0x00));
            }
        }
    }

    /// <summary>
    /// One brush is shared by all the overlay texts listed below.
    /// </summary>
    private static void ApplyOverlayTexts(GameBoard board, IReadOnlyDictionary<string, string> tokens)
    {
        // Uses "overlay_foreground", falling back to "question_foreground"; with neither, no text
        // changes.
        if (!TryCreateBrush(tokens, "overlay_foreground", out var overlayForeground)
            && !TryCreateBrush(tokens, "question_foreground", out overlayForeground))
        {
            return;
        }

        foreach (var name in new[]
        {
            "LifelineOverlayTitle",
            "LifelineOverlayText",
            "FFStatusText",
            "FFResultTitle",
            "FFResultBody",
            "FFRevealHeader",
            "AudienceModeratorInfo",
            "AudienceModeratorSecondaryInfo",
            "AdBreakHintText",
            "PhoneCountdownText",
            "AdVideoFallbackText",
        })
        {
            if (board.FindName(name) is System.Windows.Controls.TextBlock textBlock)
            {
                textBlock.Foreground = overlayForeground;
            }
        }
    }

    /// <summary>
    /// Each part of the payout card is themed independently, so a missing token affects only its
    /// own element.
    /// </summary>
    private static void ApplyPayoutOverlay(GameBoard board, IReadOnlyDictionary<string, string> tokens)
    {
        if (board.FindName("PayoutCard") is System.Windows.Controls.Border card)
        {
            // "answer_background" stands in when "board_background" is missing or does not parse.
            if (TryCreateBrush(tokens, "board_background", out var boardBg)
                || TryCreateBrush(tokens, "answer_background", out boardBg))
            {
                card.Background = boardBg;
            }

            if (TryCreateBrush(tokens, "answer_border", out var border))
            {
                card.BorderBrush = border;
            }
        }

        if (board.FindName("PayoutDividerLine") is System.Windows.Shapes.Rectangle divider
            && TryCreateBrush(tokens, "divider_line", out var dividerBrush))
        {
            divider.Fill = dividerBrush;
        }

        if (board.FindName("PayoutTitleText") is System.Windows.Controls.TextBlock titleText
            && TryCreateBrush(tokens, "question_foreground", out var titleBrush))
        {
            titleText.Foreground = titleBrush;
        }

        if (board.FindName("PayoutAmountText") is System.Windows.Controls.TextBlock amountText
            && TryCreateBrush(tokens, "payout_amount", out var amountBrush))
        {
            amountText.Foreground = amountBrush;
        }
    }

    /// <summary>
    /// Both a background and a border color are required; if either chain fails, no chip changes.
    /// The foreground is optional.
    /// </summary>
    private static void ApplyLifelineChipColors(GameBoard board, IReadOnlyDictionary<string, string> tokens)
    {
        if (!TryCreateBrush(tokens, "lifeline_chip_background", out var chipBg)
            && !TryCreateBrush(tokens, "money_tree_background", out chipBg))
        {
            return;
        }

        // Returning here leaves chips untouched even when a background color was found.
        if (!TryCreateBrush(tokens, "lifeline_chip_border", out var chipBorder)
            && !TryCreateBrush(tokens, "money_tree_outer_border", out chipBorder))
        {
            return;
        }

        // Null means chip texts keep their current foreground.
        Brush? chipFg = TryCreateBrush(tokens, "lifeline_chip_foreground", out var parsedChipFg) ? parsedChipFg : null;

        WalkBorders(board, chip =>
        {
            // A Border counts as a lifeline chip only if its padding is exactly 10,6,10,6 and its
            // top-left corner radius is at least 10. Any layout change to the chips stops them
            // being recolored here.
            if (chip.Padding != new Thickness(10, 6, 10, 6) || chip.CornerRadius.TopLeft < 10)
            {
                return;
            }

            chip.Background = chipBg;
            chip.BorderBrush = chipBorder;
            if (chipFg != null && chip.Child is System.Windows.Controls.TextBlock text)
            {
                text.Foreground = chipFg;
            }
        });
    }

    /// <summary>
    /// Colors the four fastest-finger slots. The border comes from "joker_border", falling back to
    /// "lifeline_button_border"; with neither, nothing changes.
    /// </summary>
    private static void ApplyFastFingerSlots(GameBoard board, IReadOnlyDictionary<string, string> tokens)
    {
        if (!TryCreateBrush(tokens, "joker_border", out var slotBorder)
            && !TryCreateBrush(tokens, "lifeline_button_border", out slotBorder))
        {
            return;
        }

        // Foreground chain: "joker_foreground", then "money_tree_text", then the slot border color
        // itself, so a foreground is always available once a border exists.
        if (!TryCreateBrush(tokens, "joker_foreground", out var slotFg)
            && !TryCreateBrush(tokens, "money_tree_text", out slotFg))
        {
            slotFg = slotBorder;
        }

        foreach (var name in new[] { "FFSlot1", "FFSlot2", "FFSlot3", "FFSlot4" })
        {
            if (board.FindName(name) is not System.Windows.Controls.Border slot)
            {
                continue;
            }

            slot.BorderBrush = slotBorder;
            if (slot.Child is System.Windows.Controls.TextBlock slotText)
            {
                slotText.Foreground = slotFg;
            }
        }
    }

    /// <summary>
    /// Returns a vertical gradient that is darker at the top and bottom edges and lighter in the
    /// middle. Boards styled "millionenshow" (compared case-insensitively) use the dedicated
    /// builder instead.
    /// </summary>
    private static bool TryCreateBoardGradient(IReadOnlyDictionary<string, string> tokens, out LinearGradientBrush brush)
    {
        if (tokens.TryGetValue("board_style", out var boardStyle)
            && string.Equals(boardStyle, "millionenshow", StringComparison.OrdinalIgnoreCase))
        {
            return TryCreateMillionenshowBoardGradient(tokens, out brush);
        }

        // The brush is created before parsing, so the out value is never null even when false is
        // returned.
        brush = new LinearGradientBrush();
        // An absent token is turned into an empty string, which fails to parse, so control falls
        // through to "answer_background" and then to false.
        if (!TryParseColor(tokens.TryGetValue("board_background", out var baseText) ? baseText : string.Empty, out var baseColor)
            && !TryParseColor(tokens.TryGetValue("answer_background", out baseText) ? baseText : string.Empty, out baseColor))
        {
            return false;
        }

        // Worked example with base #404040: edge is 64 × 0.82 = 52.48, giving 0x34; center is 64 +
        // 191 × 0.14 = 90.74, giving 0x5B. The result is 0x34 at the top, 0x5B in the middle and
        // 0x34 at the bottom.
        var edge = AdjustBrightness(baseColor, -0.18);
        var center = AdjustBrightness(baseColor, 0.14);
        brush.StartPoint = new Point(0, 0);
        brush.EndPoint = new Point(0, 1);
        brush.GradientStops.Add(new GradientStop(edge, 0));
        brush.GradientStops.Add(new GradientStop(center, 0.5));
        brush.GradientStops.Add(new GradientStop(edge, 1));
        return true;
    }

    /// <summary>
    /// Vertical stage gradient: darkened edge, carrier color and a bright shine band in the middle.
    /// </summary>
    private static bool TryCreateMillionenshowBoardGradient(IReadOnlyDictionary<string, string> tokens, out LinearGradientBrush brush)
    {
        // The brush is created up front so the out parameter is set on both the success path and
        // the early false return.
        brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };

        // Edge color comes from "board_edge", falling back to "board_background"; with neither
        // parseable there is no gradient.
        if (!TryParseColor(tokens.TryGetValue("board_edge", out var edgeText) ? edgeText : string.Empty, out var edge)
            && !TryParseColor(tokens.TryGetValue("board_background", out edgeText) ? edgeText : string.Empty, out edge))
        {
            return false;
        }

        // Without "board_background" the carrier equals the edge. When "board_edge" is absent,
        // edge and carrier are both the board background.
        if (!TryParseColor(tokens.TryGetValue("board_background", out var carrierText) ? carrierText : string.Empty, out var carrier))
        {
            carrier = edge;
        }

        // Default shine lifts the carrier 28 percent toward white: a channel of 100 becomes 100 +
        // 155 × 0.28 = 143.4, giving 143.
        if (!TryParseColor(tokens.TryGetValue("board_shine", out var shineText) ? shineText : string.Empty, out var shine))
        {
            shine = AdjustBrightness(carrier, 0.28);
        }

        // Stops are mirrored around 0.5. Slightly darkened edges sit at 0 and 1, the carrier at
        // 0.30 and 0.70, and the two shine stops at 0.46 and 0.54 make a flat bright band across
        // the middle.
        brush.GradientStops.Add(new GradientStop(AdjustBrightness(edge, -0.08), 0));
        brush.GradientStops.Add(new GradientStop(carrier, 0.30));
        brush.GradientStops.Add(new GradientStop(shine, 0.46));
        brush.GradientStops.Add(new GradientStop(shine, 0.54));
        brush.GradientStops.Add(new GradientStop(carrier, 0.70));
        brush.GradientStops.Add(new GradientStop(AdjustBrightness(edge, -0.08), 1));
        return true;
    }

    /// <summary>
    /// Positive factors move each channel toward 255 by that fraction; negative factors scale it
    /// toward 0. Alpha is kept. Factors beyond ±1 are clamped into 0..255 by ToByte.
    /// </summary>
    private static Color AdjustBrightness(Color color, double factor)
    {
        // Lighten: 200 with factor 0.14 gives 200 + 55 × 0.14 = 207.7, giving 208.
        if (factor >= 0)
        {
            return Color.FromArgb(
                color.A,
                ToByte(color.R + (255 - color.R) * factor),
                ToByte(color.G + (255 - color.G) * factor),
                ToByte(color.B + (255 - color.B) * factor));
        }

        // Darken: 200 with factor -0.18 gives 200 × 0.82 = 164.
        var darken = Math.Abs(factor);
        return Color.FromArgb(
            color.A,
            ToByte(color.R * (1 - darken)),
            ToByte(color.G * (1 - darken)),
            ToByte(color.B * (1 - darken)));
    }

    /// <summary>
    /// Does nothing unless root is a FrameworkElement whose namescope holds a Border with that
    /// name. Only the Background is set.
    /// </summary>
    private static void SetNamedBorder(DependencyObject root, string name, IReadOnlyDictionary<string, string> tokens, params string[] tokenKeys)
    {
        if (root is not FrameworkElement fe || fe.FindName(name) is not System.Windows.Controls.Border border)
        {
            return;
        }

        // Keys are tried in the given order and the first one that parses wins; if none parse, the
        // background stays as it was.
        foreach (var key in tokenKeys)
        {
            if (TryCreateBrush(tokens, key, out var brush))
            {
                border.Background = brush;
                break;
            }
        }
    }

    /// <summary>
    /// Silently skips a name that is absent or is not a Border.
    /// </summary>
    private static void SetBorderBrush(DependencyObject root, string name, Brush brush)
    {
        if (root is FrameworkElement fe
            && fe.FindName(name) is System.Windows.Controls.Border border)
        {
            border.BorderBrush = brush;
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk: a Border is visited before its own children, and nested Borders
    /// are visited too. Only elements currently present in the visual tree are reached, so parts
    /// not yet templated or loaded are missed.
    /// </summary>
    private static void WalkBorders(DependencyObject node, Action<System.Windows.Controls.Border> visit)
    {
        if (node is System.Windows.Controls.Border border)
        {
            visit(border);
        }

        // Recursion depth equals the visual tree depth below node.
        var childCount = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < childCount; i++)
        {
            WalkBorders(VisualTreeHelper.GetChild(node, i), visit);
        }
    }

    /// <summary>
    /// On a missing key or bad color the out brush is Transparent, not null. This lets callers
    /// chain "||" on the same variable, and a later call overwrites it.
    /// </summary>
    private static bool TryCreateBrush(IReadOnlyDictionary<string, string> tokens, string key, out Brush brush)
    {
        brush = Brushes.Transparent;
        return tokens.TryGetValue(key, out var raw) && TryCreateBrush(raw, out brush);
    }

    /// <summary>
    /// Each successful call returns a new SolidColorBrush, so elements never share an instance
    /// through this method.
    /// </summary>
    private static bool TryCreateBrush(string raw, out Brush brush)
    {
        brush = Brushes.Transparent;
        if (!TryParseColor(raw, out var color))
        {
            return false;
        }

        brush = new SolidColorBrush(color);
        return true;
    }

    /// <summary>
    /// Rounds and clamps a channel value into the byte range; for example -3.2 gives 0 and 260.6
    /// gives 255.
    /// </summary>
    internal static byte ToByte(double value)
    {
        // Math.Round uses banker's rounding by default, so exact halves go to the even neighbor:
        // 52.5 gives 52 and 53.5 gives 54.
        return (byte)Math.Clamp(Math.Round(value), 0, 255);
    }
}
