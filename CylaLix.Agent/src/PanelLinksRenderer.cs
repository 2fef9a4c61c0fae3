/*
 * Builds the XML markup for a links tab as one string: a bordered, tinted frame with a header,
 * then a vertical stack of up to five link cards, plus an optional custom news feed column beside
 * them. Render computes the shared layout and passes positions and sizes to WriteActionCard for
 * each card, then appends the feed element that CustomFeed assembles from the Label and Button
 * helpers. Cards are written as raw text with manual escaping, while the feed is built with
 * XElement and appended as its serialized text. The text delegate supplies the feed's localized
 * strings.
 */
using System;
using System.Text;
using System.Xml.Linq;
using System.Security;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class PanelLinksRenderer
    {
        /// <summary>
        /// Produces the whole tab element; the returned string begins and ends with the outer
        /// contentLinks rect, indented to sit inside a larger document.
        /// </summary>
        public static string Render(SyncPanelRequest req, int PanelWidth, int ContentHeight,
            string _cBorder, string _cBgDark, string _cAccent, string _cBgTint, Func<string, string> text)
        {
            var sb = new StringBuilder();
            // Starts from the feed URL that PanelFeedUrl.Resolve derives from the request's feed
            // and shop URLs, then replaces it with the pre-resolved URL when
            // PanelFeedUrl.IsAllowed accepts that one.
            string feedUrl = PanelFeedUrl.Resolve(req.PanelLinksFeedUrl, req.PublicShopUrl);
            if (PanelFeedUrl.IsAllowed(req.PanelLinksResolvedFeedUrl)) feedUrl = req.PanelLinksResolvedFeedUrl;
            string voteUrl = req.VoteLinkFeedUrl;
            string shopUrl = req.ShopLinkFeedUrl;
            string garageUrl = req.GarageLinkFeedUrl;
            string websiteUrl = req.WebsiteLinkFeedUrl;
            string discordUrl = req.DiscordLinkFeedUrl;
            sb.AppendLine("\t\t\t\t\t\t<rect name=\"contentLinks\" controller=\"TabSelectorTab\" tab_key=\"btnLinks\" pos=\"0,-207\" tooltip_key=\"rb_Button4\">");
            sb.AppendLine("\t\t\t\t\t\t\t" + string.Format("<sprite depth=\"10\" sprite=\"menu_empty3px\" pos=\"0,0\" width=\"{0}\" height=\"{1}\" color=\"{2}\" type=\"sliced\" fillcenter=\"false\" />", PanelWidth, ContentHeight, _cBorder));
            sb.AppendLine("\t\t\t\t\t\t\t" + string.Format("<sprite depth=\"10\" color=\"{0}\" type=\"sliced\" width=\"{1}\" height=\"{2}\" globalopacity=\"true\" globalopacitymod=\"1.8\" />", _cBgDark, PanelWidth, ContentHeight));
            sb.AppendLine("\t\t\t\t\t\t\t" + string.Format("<rect name=\"headerContent\" width=\"{0}\" height=\"50\">", PanelWidth));
            sb.AppendLine("\t\t\t\t\t\t\t\t<sprite depth=\"11\" sprite=\"menu_empty2px\" color=\"" + _cAccent + "\" type=\"sliced\" fillcenter=\"false\" />");
            sb.AppendLine("\t\t\t\t\t\t\t\t<sprite depth=\"11\" color=\"" + _cBgTint + "\" type=\"sliced\" globalopacity=\"false\" />");
            sb.AppendLine("\t\t\t\t\t\t\t\t<label depth=\"15\" pos=\"0,-12\" justify=\"center\" text_key=\"rb_ButtonTitle4\" effect=\"Outline8\" effect_color=\"0,0,0,255\" effect_distance=\"1,1\"/>");
            sb.AppendLine("\t\t\t\t\t\t\t</rect>");
            // The body is what remains below the 50-pixel header and a 16-pixel margin, e.g.
            // ContentHeight 566 gives 500.
            int contentBodyHeight = ContentHeight - 50 - 16;
            // Five cards share the body after 32 pixels of padding; with a body of 500 this gives
            // (500-32)/5 = 93 by integer division.
            int iconSize = (contentBodyHeight - 32) / 5;
            // With a feed the cards take half the width less gutters (PanelWidth 600 gives 280),
            // otherwise nearly the full width (572).
            int actionWidth = feedUrl.Length > 0 ? (PanelWidth - 40) / 2 : PanelWidth - 28;
            int actionX = 12;
            int actionY = -62;
            // Each card steps down by its height plus an 8-pixel gap, so with iconSize 93 the
            // cards sit at -62, -163, -264, -365 and -466; a card that WriteActionCard skips still
            // leaves its slot empty.
            WriteActionCard(sb, "rbLinksVote", voteUrl, "VOTE FOR THE SERVER", actionX, actionY, actionWidth, iconSize, iconSize, 0); actionY -= iconSize + 8;
            WriteActionCard(sb, "rbLinksShop", shopUrl, "OPEN WEB SHOP", actionX, actionY, actionWidth, iconSize, iconSize, 0); actionY -= iconSize + 8;
            WriteActionCard(sb, "rbLinksGarage", garageUrl, "OPEN VEHICLE VAULT", actionX, actionY, actionWidth, iconSize, iconSize, 0); actionY -= iconSize + 8;
            WriteActionCard(sb, "rbLinksWebsite", websiteUrl, "OPEN WEBSITE", actionX, actionY, actionWidth, iconSize, iconSize, 0); actionY -= iconSize + 8;
            WriteActionCard(sb, "rbLinksDiscord", discordUrl, "OPEN DISCORD", actionX, actionY, actionWidth, iconSize, iconSize, 0);
            if (feedUrl.Length > 0)
            {
                // The feed column starts 28 pixels right of the card column (x 308 for a width of
                // 280) and spans the whole body height; Append writes the element's ToString
                // serialization, which escapes the attribute values.
                sb.Append(CustomFeed(feedUrl, actionWidth + 28, -62, actionWidth, contentBodyHeight, text));
            }
            sb.AppendLine("\t\t\t\t\t\t</rect>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one link card when its URL passes PanelFeedUrl.IsAllowed and writes nothing
        /// otherwise. The card is a single-entry news widget sourced from the URL, with an
        /// image-only layout and an image-and-text layout toggled by has_text, and a link button
        /// shown only when has_link is set.
        /// </summary>
        private static void WriteActionCard(StringBuilder sb, string cardName, string feedUrl,
            string buttonText,
            int boxX, int boxY, int boxW, int boxH,
            int cardH, int selBarH)
        {
            if (!PanelFeedUrl.IsAllowed(feedUrl)) return;
            // Escaping keeps quotes and angle brackets in the URL from breaking the sources
            // attribute; the ?? guards the null that Escape returns for null input.
            string src = SecurityElement.Escape(feedUrl) ?? "";
            sb.AppendLine($"\t\t\t\t\t\t\t<rect name=\"{cardName}\" pos=\"{boxX},{boxY}\" depth=\"13\" controller=\"NewsWindow\" sources=\"{src}\" auto_cycle_time_per_entry=\"0\" max_entries=\"1\" createuiwidget=\"true\" width=\"{boxW}\" height=\"{boxH}\">");
            sb.AppendLine($"\t\t\t\t\t\t\t\t<sprite depth=\"0\" name=\"background\" sprite=\"menu_empty\" type=\"sliced\" color=\"[black]\" globalopacity=\"false\" width=\"{boxW}\" height=\"{cardH}\" />");
            sb.AppendLine("\t\t\t\t\t\t\t\t<label depth=\"1\" name=\"header\" spacing_x=\"2\" font_size=\"14\" text=\" \" color=\"0,0,0,0\" pivot=\"left\" anchor_left=\"background,0,10\" anchor_right=\"background,1,-10\" anchor_bottom=\"background,1,-14\" anchor_top=\"background,1,0\" />");
            // The brace expressions are written literally for the UI to evaluate, so exactly one
            // of this rect and the next is visible per entry.
            sb.AppendLine("\t\t\t\t\t\t\t\t<rect name=\"imageOnlyNews\" depth=\"1\" visible=\"{# !has_text }\">");
            sb.AppendLine("\t\t\t\t\t\t\t\t\t<texture depth=\"1\" name=\"newsImage\" color=\"[white]\" original_aspect_ratio=\"true\" rect_size=\"0.996,0.996\" rect_offset=\"0.002,0.002\" anchor_left=\"background,0,0\" anchor_right=\"background,1,0\" anchor_bottom=\"background,0,54\" anchor_top=\"background,1,-14\" />");
            sb.AppendLine("\t\t\t\t\t\t\t\t</rect>");
            sb.AppendLine("\t\t\t\t\t\t\t\t<rect name=\"imageAndTextNews\" depth=\"2\" visible=\"{has_text}\">");
            sb.AppendLine("\t\t\t\t\t\t\t\t\t<label depth=\"3\" name=\"headline1\" spacing_x=\"2\" font_size=\"20\" text=\"{headline}\" color=\"[red]\" upper_case=\"true\" justify=\"center\" pivot=\"center\" anchor_left=\"background,0,14\" anchor_right=\"background,1,-14\" anchor_bottom=\"background,0,90\" anchor_top=\"background,0,120\" />");
            sb.AppendLine("\t\t\t\t\t\t\t\t\t<label depth=\"1\" name=\"headline2\" font_size=\"1\" text=\"{headline2}\" color=\"0,0,0,0\" anchor_left=\"background,0,14\" anchor_right=\"background,1,-14\" anchor_bottom=\"background,0,90\" anchor_top=\"background,0,120\" />");
            sb.AppendLine("\t\t\t\t\t\t\t\t\t<label depth=\"1\" name=\"date\" font_size=\"1\" text=\"{date} - {age}\" color=\"0,0,0,0\" anchor_left=\"background,0,14\" anchor_right=\"background,1,-14\" anchor_bottom=\"background,0,90\" anchor_top=\"background,0,120\" />");
            sb.AppendLine("\t\t\t\t\t\t\t\t\t<label depth=\"3\" name=\"text\" spacing_x=\"1\" font_size=\"13\" text=\"{text}\" color=\"[lightestGrey]\" justify=\"center\" pivot=\"center\" overflow=\"ShrinkContent\" anchor_left=\"background,0,18\" anchor_right=\"background,1,-18\" anchor_bottom=\"background,0,58\" anchor_top=\"background,0,86\" />");
            sb.AppendLine("\t\t\t\t\t\t\t\t</rect>");
            // The button's visibility, enabled state and gamepad focus are all tied to has_link,
            // so it disappears entirely for entries without a link.
            sb.AppendLine("\t\t\t\t\t\t\t\t<button depth=\"10\" name=\"btnLink\" style=\"hover,press\" sprite=\"menu_empty2px\" type=\"sliced\" hoverscale=\"1.02\" defaultcolor=\"40,28,20,230\" disabledcolor=\"20,15,12,120\" hovercolor=\"217,79,30,255\" selectedcolor=\"217,79,30,255\" bordercolor=\"192,57,10,255\" anchor_left=\"background,0.5,-110\" anchor_right=\"background,0.5,110\" anchor_bottom=\"background,0,10\" anchor_top=\"background,0,54\" enabled=\"{has_link}\" visible=\"{has_link}\" gamepad_selectable=\"{has_link}\">");
            // The caption is concatenated into an attribute, so it is escaped here instead of
            // being inserted raw.
            sb.AppendLine("\t\t\t\t\t\t\t\t\t<label depth=\"11\" name=\"btnLinkText\" font_size=\"22\" text=\""+EscapeXml(buttonText)+"\" color=\"[white]\" upper_case=\"true\" justify=\"center\" pivot=\"center\" effect=\"Outline8\" effect_color=\"0,0,0,255\" effect_distance=\"1,1\" anchor_left=\"background,0.5,-100\" anchor_right=\"background,0.5,100\" anchor_bottom=\"background,0,14\" anchor_top=\"background,0,50\" />");
            sb.AppendLine("\t\t\t\t\t\t\t\t</button>");
            sb.AppendLine("\t\t\t\t\t\t\t</rect>");
        }

        /// <summary>
        /// Assembles the multi-entry feed panel as an XElement tree. The headline, text and open
        /// button show only while news_count is above zero, and the localized empty label only when
        /// it is zero. Previous and next buttons sit side by side at the bottom, and the open
        /// button sits 52 pixels above them.
        /// </summary>
        private static XElement CustomFeed(string source, int x, int y, int width, int height, Func<string, string> text)
        {
            return new XElement("rect",
                new XAttribute("name", "rbLinksCustom"),
                new XAttribute("controller", "NewsWindow"),
                new XAttribute("sources", source),
                new XAttribute("auto_cycle_time_per_entry", "0"),
                new XAttribute("createuiwidget", "true"),
                new XAttribute("pos", x.ToString() + "," + y.ToString()),
                new XAttribute("width", width),
                new XAttribute("height", height),
                new XAttribute("depth", "13"),
                new XElement("sprite", new XAttribute("name", "background"), new XAttribute("depth", "0"), new XAttribute("sprite", "menu_empty"), new XAttribute("type", "sliced"), new XAttribute("color", "0,0,0,220"), new XAttribute("width", width), new XAttribute("height", height)),
                Label("headline", "{headline}", 18, -20, width - 36, 70, 22, "{# news_count > 0 }"),
                Label("text", "{text}", 18, -100, width - 36, height - 270, 18, "{# news_count > 0 }"),
                Label("rbLinksEmpty", text("agent.panel_feed_empty"), 18, -100, width - 36, height - 180, 18, "{# news_count == 0 }"),
                Button("btnLink", text("agent.panel_feed_open"), 18, -(height - 100), width - 36, "{# news_count > 0 }", "{has_link}"),
                Button("btnYounger", text("agent.panel_feed_previous"), 18, -(height - 48), (width - 48) / 2, "{has_younger}", "{# news_count > 0 }"),
                Button("btnOlder", text("agent.panel_feed_next"), width / 2 + 6, -(height - 48), (width - 48) / 2, "{has_older}", "{# news_count > 0 }"));
        }

        /// <summary>
        /// Every label shares depth, white colour and ShrinkContent overflow, so long text is
        /// scaled to fit the given box instead of spilling out.
        /// </summary>
        private static XElement Label(string name, string value, int x, int y, int width, int height, int font, string visible)
        {
            return new XElement("label", new XAttribute("name", name), new XAttribute("depth", "3"), new XAttribute("pos", x + "," + y), new XAttribute("width", width), new XAttribute("height", height), new XAttribute("font_size", font), new XAttribute("text", value), new XAttribute("color", "[white]"), new XAttribute("overflow", "ShrinkContent"), new XAttribute("visible", visible));
        }

        /// <summary>
        /// Buttons have a fixed height of 36. gamepad_selectable reuses the enabled expression so
        /// that a disabled button cannot take controller focus.
        /// </summary>
        private static XElement Button(string name, string label, int x, int y, int width, string enabled, string visible)
        {
            return new XElement("button",
                new XAttribute("name", name), new XAttribute("depth", "10"),
                new XAttribute("pos", x + "," + y), new XAttribute("width", width), new XAttribute("height", 36),
                new XAttribute("style", "hover,press"), new XAttribute("sprite", "menu_empty2px"), new XAttribute("type", "sliced"),
                new XAttribute("defaultcolor", "73,42,29,248"), new XAttribute("hovercolor", "224,94,34,255"), new XAttribute("selectedcolor", "224,94,34,255"),
                new XAttribute("disabledcolor", "30,24,22,170"), new XAttribute("enabled", enabled), new XAttribute("visible", visible),
                new XAttribute("gamepad_selectable", enabled),
                new XElement("label", new XAttribute("depth", "11"), new XAttribute("text", label), new XAttribute("width", width), new XAttribute("height", 36), new XAttribute("font_size", "18"), new XAttribute("justify", "center"), new XAttribute("color", "[white]")));
        }

        /// <summary>
        /// Returns an empty string for null input, because SecurityElement.Escape returns null in
        /// that case.
        /// </summary>
        private static string EscapeXml(string value) { return SecurityElement.Escape(value) ?? ""; }
    }
}
