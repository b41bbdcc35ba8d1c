/*
 * Calls the page, plan, driver-paper, raster and request-rule code directly, with no agent
 * running. Sizes are in centimetres; DevicePage.FromCaps turns device pixels into them through the
 * dpi, and Fit and PrintPlan.Build place a box of a given ratio on a page. Several checks work out
 * the expected numbers from the card page below.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using JalreLor;
using Xunit;

/// <summary>The page geometry and request rules that /preview and /print rest on.</summary>
public class PageRulesTests {
    /// <summary>
    /// An 8.56 × 5.4 card page whose printable area is the whole sheet, starting at 0,0.
    /// </summary>
    static DevicePage Card() { return new DevicePage { width = 8.56, height = 5.4, printableWidth = 8.56, printableHeight = 5.4, dpiX = 300, dpiY = 300 }; }

    [Fact] public void FitCentersTheLargestBoxAndKeepsToThePrintableArea() {
        // The largest 2:1 box inside 8 × 5 is 8 × 4; centred on the page that gives x = (8.56 − 8)
        // / 2 = 0.28 and y = (5.4 − 4) / 2 = 0.7.
        Layout fit = Card().Fit(8, 5, 2);
        Assert.Equal(new[] { .28, .7, 8, 4 }, new[] { fit.x, fit.y, fit.width, fit.height }, new Tolerance());
        // With the printable area starting at 0.5, the centred box at 0.28 falls outside it, so
        // Fit throws unless the fourth argument is true, which keeps the same x.
        DevicePage margins = Card(); margins.printableX = .5; margins.printableWidth = 7.56;
        Assert.Throws<Exception>(() => margins.Fit(8, 5, 2)); Assert.Equal(.28, margins.Fit(8, 5, 2, true).x, 6);
        Assert.Throws<Exception>(() => Card().Fit(9, 5, 2)); Assert.Throws<Exception>(() => Card().Fit(8, 5, double.NaN));
    }

    [Fact] public void CheckSizeAllowsRoundingOnly() {
        // 8.6 is accepted against 8.56 while 8.7 is refused.
        Card().CheckSize(8.6, 5.35); Assert.Throws<Exception>(() => Card().CheckSize(8.7, 5.4));
        Assert.Throws<Exception>(() => DevicePage.FromCaps(1000, 600, 10, 10, 994, 500, 300, 300));
        // 1000 px at 300 dpi is 1000 / 300 × 2.54 = 8.4667 cm.
        Assert.Equal(8.4667, DevicePage.FromCaps(1000, 600, 10, 10, 993, 500, 300, 300).width, 4);
    }

    [Fact] public void BuildPlansExactRotatedAndCenterFeed() {
        PrintPlan exact = PrintPlan.Build(Card(), 8.56, 5.4, 8, 5, 2);
        Assert.Equal(.28, exact.layout.x, 6); Assert.Throws<Exception>(() => PrintPlan.Build(Card(), 10, 5.4, 8, 5, 2));
        // A portrait page turned 90°: building for 20 × 10 paper swaps the axes, so the 0.5 offset
        // and 9 cm printable width become printableY and printableHeight.
        DevicePage portrait = new DevicePage { width = 10, height = 20, printableX = .5, printableWidth = 9, printableHeight = 20, dpiX = 300, dpiY = 300, rotation = 90 };
        PrintPlan rotated = PrintPlan.Build(portrait, 20, 10, 19, 9, 19.0 / 9);
        Assert.Equal(new[] { 20, 10, .5, 9 }, new[] { rotated.paper.width, rotated.paper.height, rotated.paper.printableY, rotated.paper.printableHeight }, new Tolerance());
        PointF[] corners = rotated.Destination(); Assert.True(corners[0].X > corners[2].X); Assert.Equal(corners[0].Y, corners[2].Y);
        // On a 10 cm center-feed carrier the 5.4 cm card is centred at (10 − 5.4) / 2 = 2.3, and
        // the printable area becomes 0 to 5.4 across the strip.
        DevicePage carrier = new DevicePage { width = 10, height = 8.56, printableX = .5, printableWidth = 9, printableHeight = 8.56, dpiX = 300, dpiY = 300, mode = "center-feed" };
        PrintPlan strip = PrintPlan.Build(carrier, 5.4, 8.56, 5.4, 8.56, 5.4 / 8.56, true);
        Assert.Equal(new[] { 2.3, 0, 5.4 }, new[] { strip.offsetX, strip.paper.printableX, strip.paper.printableWidth }, new Tolerance());
        Assert.Throws<Exception>(() => PrintPlan.Build(carrier, 10.5, 8.56, 5, 8, 1));
    }

    /// <summary>
    /// Key must stay the same for identical inputs and change when the flag or the box width
    /// changes.
    /// </summary>
    [Fact] public void KeyChangesWithLayoutAndActualSize() {
        string key = PrintPlan.Build(Card(), 8.56, 5.4, 8, 5, 2).Key();
        Assert.Equal(key, PrintPlan.Build(Card(), 8.56, 5.4, 8, 5, 2).Key());
        Assert.NotEqual(key, PrintPlan.Build(Card(), 8.56, 5.4, 8, 5, 2, true).Key()); Assert.NotEqual(key, PrintPlan.Build(Card(), 8.56, 5.4, 7, 5, 2).Key());
    }

    [Fact] public void DriverPaperAcceptsExactTurnedOrCenteredSheets() {
        // Accept writes the chosen rotation and mode into the page it is given, so the same page
        // is reused and checked after each call.
        DevicePage page = Card(); Assert.True(DriverPaper.Accept(page, 8.56, 5.4, false)); Assert.Equal(0, page.rotation); Assert.Equal("exact", page.mode);
        Assert.True(DriverPaper.Accept(page, 5.42, 8.56, false)); Assert.Equal(90, page.rotation);
        Assert.False(DriverPaper.Accept(page, 5, 4, false));
        Assert.True(DriverPaper.Accept(page, 5, 4, true)); Assert.Equal("center-feed", page.mode); Assert.Equal(0, page.rotation);
        Assert.True(DriverPaper.Accept(page, 5, 8, true)); Assert.Equal(90, page.rotation);
        Assert.False(DriverPaper.Accept(page, 9, 9, true));
        Assert.True(DriverPaper.AcceptCandidate(Card(), 8.56, 5.4, false, 0, 0, true));
        Assert.False(DriverPaper.AcceptCandidate(Card(), 5, 4, true, 8.56, 5.4, true)); Assert.False(DriverPaper.AcceptCandidate(Card(), 5, 4, false, 8.56, 5.4, false));
        Assert.True(DriverPaper.AcceptCandidate(Card(), 5, 4, true, 5.4, 8.56, false)); Assert.False(DriverPaper.AcceptCandidate(Card(), 5, 4, true, 6, 9, false));
    }

    [Fact] public void RasterTurnsClockwiseOnWhiteAndFindsItsContent() {
        // A new Bitmap starts fully transparent; Prepare lays pixels on white, so only the red
        // pixel counts as content.
        using (Bitmap image = new Bitmap(3, 2)) {
            image.SetPixel(0, 0, Color.Red); image.SetPixel(2, 1, Color.FromArgb(0, 0, 0, 0));
            Raster24 turned = Raster24.Prepare(image, 90);
            // Turned clockwise, the 3 × 2 image becomes 2 × 3, and a row of 2 pixels × 3 bytes = 6
            // is padded to a stride of 8.
            Assert.Equal(new[] { 2, 3, 8 }, new[] { turned.width, turned.height, turned.stride });
            Assert.Equal(new Rectangle(1, 0, 1, 1), Raster24.ContentBounds(turned));
            Assert.Equal(new Rectangle(0, 0, 1, 1), Raster24.ContentBounds(Raster24.Prepare(image, 0)));
            image.SetPixel(0, 0, Color.White); Assert.Equal(Rectangle.Empty, Raster24.ContentBounds(Raster24.Prepare(image, 90)));
            Assert.Throws<Exception>(() => Raster24.Prepare(image, 180));
        }
    }

    [Fact] public void RulesReadNumbersCompareSecretsAndNameForms() {
        // Name orders the two sides, so either orientation gives one form name.
        Assert.Equal("Miletor_2100x2970", PaperForms.Name(29.7, 21)); Assert.Equal(PaperForms.Name(21, 29.7), PaperForms.Name(29.7, 21));
        Dictionary<string, object> data = new Dictionary<string, object> { { "low", 1 }, { "high", "120" }, { "over", 120.01 }, { "nan", "NaN" }, { "word", "on iki" } };
        Assert.Equal(1, Rules.Number(data, "low", 1, 120)); Assert.Equal(120, Rules.Number(data, "high", 1, 120));
        // Out-of-range, NaN, non-numeric and missing values all throw the same message with the
        // key appended; numeric strings inside the range are accepted.
        foreach (string key in new[] { "over", "nan", "word", "missing" }) Assert.Equal("Geçersiz ölçü: " + key, Assert.Throws<Exception>(() => Rules.Number(data, key, 1, 120)).Message);
        Assert.True(Rules.Same("Bearer a", "Bearer a")); Assert.True(Rules.Same(null, "")); Assert.False(Rules.Same("Bearer a", "Bearer ab")); Assert.False(Rules.Same("Bearer a", "Bearer b"));
        Assert.True(Rules.OriginAllowed("https://www.miletor.tr")); Assert.False(Rules.OriginAllowed("https://miletor.tr/")); Assert.False(Rules.OriginAllowed(null));
        // "FAX" alone counts as a virtual printer, but a name that only starts with Fax does not.
        Assert.False(Rules.HostAllowed("localhost:17465")); Assert.True(Rules.VirtualPrinter("FAX")); Assert.False(Rules.VirtualPrinter("Fax Kart"));
    }

    /// <summary>
    /// Doubles count as equal within 1e-6; GetHashCode returns 0 so values that compare equal never
    /// land in different buckets.
    /// </summary>
    sealed class Tolerance : IEqualityComparer<double> { public bool Equals(double a, double b) { return Math.Abs(a - b) < 1e-6; } public int GetHashCode(double value) { return 0; } }
}
