/*
 * Renders estimate data into PDF files with iText: a customer proposal and an internal cost
 * breakdown. Each public export method creates the target folder. It then passes settings,
 * project, revision, pricing, scope and totals to one of two nested generators, whose Generate
 * method opens a writer, a PDF document and a layout document and adds sections from top to
 * bottom. When the display settings ask for split proposals, the customer export instead builds a
 * reduced totals snapshot for each category. It writes one file per populated category, plus a
 * general-conditions file when there is anything to show there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.IO;
using iText.Kernel.Colors;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using JalroRex.Core.Models;
using iTextBorders = iText.Layout.Borders;

namespace JalroRex.Core.Repo;

/// <summary>
/// Exports PDFs for Customer Proposal and Internal Breakdown.
/// Uses iText7 for maximum control over layout and spacing.
/// </summary>
public sealed class PdfExporter
{
    /// <summary>
    /// Used both as the page margin on all four sides and as the width of narrow numeric columns:
    /// Qty in the customer item tables, and Mk% and Hrs in the internal scope table.
    /// </summary>
    private const float MarginPoints = 40.0f; // 40pt
    private const float PageWidthPoints = 612.0f; // 8.5 inch (612pt)
    /// <summary>
    /// Most tables are set to this width so they span the printable area; the header columns and
    /// the two-column blocks are sized so their widths add up to it.
    /// </summary>
    private const float ContentWidthPoints = 532.0f; // 612 - 40 left - 40 right

    static PdfExporter()
    {
    }

    /// <summary>
    /// Tries the PDF standard Helvetica bold font first and falls back to Times bold if creating it
    /// throws. Any exception from the fallback is not caught and reaches the caller.
    /// </summary>
    private static PdfFont CreateBoldFont()
    {
        try
        {
            return PdfFontFactory.CreateFont("Helvetica-Bold");
        }
        catch
        {
            return PdfFontFactory.CreateFont("Times-Bold");
        }
    }

    /// <summary>
    /// Same pattern as the bold helper, for regular text: Helvetica first, then Times Roman if that
    /// throws.
    /// </summary>
    private static PdfFont CreateRegularFont()
    {
        try
        {
            return PdfFontFactory.CreateFont("Helvetica");
        }
        catch
        {
            return PdfFontFactory.CreateFont("Times-Roman");
        }
    }

    /// <summary>
    /// Exports the Customer Proposal PDF. Returns the output path on success.
    /// </summary>
    public string ExportCustomerProposal(
        string outputPath,
        AppSettings settings,
        ProjectHeader project,
        RevisionHeader revision,
        RevisionPricing pricing,
        IReadOnlyList<ScopeItem> scope,
        TotalsSnapshot totals)
    {
        // The full path gives a bare file name its folder. Path.GetDirectoryName returns null for a
        // root path or a bare root. The null-forgiving operator does not guard that case, so
        // CreateDirectory would then throw.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        // Check if split by category is enabled
        if (pricing?.ProposalDisplay?.SplitProposalsByCategory == true)
        {
            // In split mode this returns whatever the split method returns. That is a count
            // message when any file was written, otherwise the original path, for which no file is
            // then created.
            return ExportCustomerProposalSplitByCategory(outputPath, settings, project, revision, pricing, scope, totals);
        }

        // Single-file path: the full scope and totals go to a generator with no split category, so
        // Generate takes the non-split branch and writes the file at outputPath itself.
        var doc = new CustomerProposalGenerator(settings, project, revision, pricing, scope, totals);
        doc.Generate(outputPath);
        return outputPath;
    }

    /// <summary>
    /// Exports separate PDF proposals for each populated category.
    /// Creates files like: project-CCTV.pdf, project-Access.pdf, etc.
    /// </summary>
    private string ExportCustomerProposalSplitByCategory(
        string outputPath,
        AppSettings settings,
        ProjectHeader project,
        RevisionHeader revision,
        RevisionPricing pricing,
        IReadOnlyList<ScopeItem> scope,
        TotalsSnapshot totals)
    {
        // General is not in this list; it gets its own file after the loop, with a different
        // totals rule. The order here is the order in which the category files are written.
        var categories = new[]
        {
            SystemCategory.CCTV,
            SystemCategory.Access,
            SystemCategory.Intrusion,
            SystemCategory.FireAlarm,
            SystemCategory.Data,
            SystemCategory.Audio,
            SystemCategory.Custom
        };

        // Counts the files written; it decides the return value at the end.
        int exportedCount = 0;
        // This uses the path as given, not the full path. For a bare file name the directory is an
        // empty string, and Path.Combine then leaves the category files relative to the current
        // folder, beside the base file.
        var directory = Path.GetDirectoryName(outputPath)!;
        var baseFileName = Path.GetFileNameWithoutExtension(outputPath);
        var extension = Path.GetExtension(outputPath);

        // Export separate proposal for each populated category
        foreach (var cat in categories)
        {
            // Only items with a positive quantity count, so a category whose items all have zero
            // quantity gets no file even if its totals entry is non-zero.
            var categoryScope = scope.Where(s => s.Category == cat && s.Quantity > 0).ToList();
            
            // Skip if no items in this category
            if (categoryScope.Count == 0)
                continue;

            // Create category-specific output path
            var categoryName = cat.ToString();
            // The suffix is the enum name, not the display name, so a custom category's user-given
            // label never reaches the file name. For example, bid.pdf becomes bid-FireAlarm.pdf in
            // the same folder.
            var categoryOutputPath = Path.Combine(directory, $"{baseFileName}-{categoryName}{extension}");

            // Create modified totals for this category only
            var categoryTotals = new TotalsSnapshot();
            // Each per-category figure is copied from the full snapshot, or set to 0 when the
            // category has no entry. The category generator and the totals block therefore see a
            // snapshot that holds this one category only.
            categoryTotals.CategoryTotals[cat] = totals.CategoryTotals.TryGetValue(cat, out var total) ? total : 0;
            categoryTotals.CategoryBaseSubtotals[cat] = totals.CategoryBaseSubtotals.TryGetValue(cat, out var baseTotal) ? baseTotal : 0;
            categoryTotals.CategoryOverhead[cat] = totals.CategoryOverhead.TryGetValue(cat, out var overhead) ? overhead : 0;
            categoryTotals.CategoryProfit[cat] = totals.CategoryProfit.TryGetValue(cat, out var profit) ? profit : 0;
            categoryTotals.CategoryTechPayout[cat] = totals.CategoryTechPayout.TryGetValue(cat, out var techPayout) ? techPayout : 0;
            // Read back after the copy so that the grand total below uses the same value,
            // including the 0 default.
            var categoryTotal = categoryTotals.CategoryTotals[cat];
            // Fees and tax are zeroed, so this file's totals block prints only Subtotal and Grand
            // Total; those charges can appear in the general-conditions file instead.
            categoryTotals.CadFee = 0;
            categoryTotals.AdminFee = 0;
            categoryTotals.ProgrammingFee = 0;
            categoryTotals.Tax = 0;
            // Category proposals exclude all general conditions (travel, fees, etc.)
            categoryTotals.TravelFee = 0;
            categoryTotals.LodgingFee = 0;
            categoryTotals.SupportTechFee = 0;
            categoryTotals.LadderFee = 0;
            categoryTotals.LiftFee = 0;
            categoryTotals.Rentals = 0;
            // The grand total is the category total alone. Example: CCTV totals 10,000 while the
            // full job carries 800 tax and 300 travel; the CCTV file shows 10,000 as both Subtotal
            // and Grand Total.
            categoryTotals.GrandTotal = categoryTotal;

            // Passing the category makes Generate skip the category summary and the line-item
            // flags and print only this category's items through the per-category section.
            var generator = new CustomerProposalGenerator(settings, project, revision, pricing, categoryScope, categoryTotals, cat);
            generator.Generate(categoryOutputPath);
            // Counted after Generate returns. An exception from any file ends the loop, and files
            // written before it stay on disk.
            exportedCount++;
        }

        // Also export General conditions proposal if there are any general items or travel/fees
        var generalScope = scope.Where(s => s.Category == SystemCategory.General && s.Quantity > 0).ToList();
        // Fees and tax count here as well as the travel-type charges. A general-conditions file is
        // therefore written even with no General items, for instance when only an admin fee is
        // positive.
        bool hasGeneralConditions = totals.TravelFee > 0 || totals.LodgingFee > 0 || totals.SupportTechFee > 0 || 
                                   totals.LadderFee > 0 || totals.LiftFee > 0 || totals.Rentals > 0 ||
                                   totals.CadFee > 0 || totals.AdminFee > 0 || totals.ProgrammingFee > 0 || totals.Tax > 0;

        if (generalScope.Count > 0 || hasGeneralConditions)
        {
            // Fixed suffix: bid.pdf becomes bid-GeneralConditions.pdf, beside the category files.
            var generalOutputPath = Path.Combine(directory, $"{baseFileName}-GeneralConditions{extension}");
            
            // For General conditions, we need to preserve the General category items and travel/fees
            var generalTotals = new TotalsSnapshot();
            // Copy General category totals if they exist
            if (totals.CategoryTotals.TryGetValue(SystemCategory.General, out var generalCatTotal))
            {
                // The per-category figures are copied only when the General category has a totals
                // entry. Otherwise every category dictionary stays empty and this file's Subtotal
                // prints 0.
                generalTotals.CategoryTotals[SystemCategory.General] = generalCatTotal;
                generalTotals.CategoryBaseSubtotals[SystemCategory.General] = totals.CategoryBaseSubtotals.TryGetValue(SystemCategory.General, out var genBase) ? genBase : 0;
                generalTotals.CategoryOverhead[SystemCategory.General] = totals.CategoryOverhead.TryGetValue(SystemCategory.General, out var genOverhead) ? genOverhead : 0;
                generalTotals.CategoryProfit[SystemCategory.General] = totals.CategoryProfit.TryGetValue(SystemCategory.General, out var genProfit) ? genProfit : 0;
                generalTotals.CategoryTechPayout[SystemCategory.General] = totals.CategoryTechPayout.TryGetValue(SystemCategory.General, out var genTech) ? genTech : 0;
            }
            // Copy travel and fees
            generalTotals.TravelFee = totals.TravelFee;
            // Unlike the category files, this snapshot keeps every fee, the tax and each
            // travel-type charge from the full totals.
            generalTotals.LodgingFee = totals.LodgingFee;
            generalTotals.SupportTechFee = totals.SupportTechFee;
            generalTotals.LadderFee = totals.LadderFee;
            generalTotals.LiftFee = totals.LiftFee;
            generalTotals.Rentals = totals.Rentals;
            generalTotals.CadFee = totals.CadFee;
            generalTotals.AdminFee = totals.AdminFee;
            generalTotals.ProgrammingFee = totals.ProgrammingFee;
            generalTotals.Tax = totals.Tax;
            // Recalculate grand total for content filtering
            var categorySubtotal = generalTotals.CategoryTotals.Values.Sum();
            // The grand total adds the General subtotal and the CAD, admin, programming and tax
            // amounts. Travel, lodging, support tech, ladder, lift and rentals are copied but not
            // added. Example: General 500, admin 50, tax 40 and travel 200 give 590, while the
            // General Conditions table still lists travel at 200.
            generalTotals.GrandTotal = categorySubtotal + generalTotals.CadFee + generalTotals.AdminFee + generalTotals.ProgrammingFee + generalTotals.Tax;

            // Using General as the split category routes this file through the per-category
            // section, which also appends the General Conditions table when a travel-type charge
            // is positive.
            var generator = new CustomerProposalGenerator(settings, project, revision, pricing, 
                generalScope, generalTotals, SystemCategory.General);
            generator.Generate(generalOutputPath);
            exportedCount++;
        }

        // Returns a summary message rather than a path when at least one file was written; the
        // count includes the general-conditions file.
        if (exportedCount > 0)
            return $"Created {exportedCount} category-specific proposals";
        
        // Reached when nothing was written, for example with an empty scope and every fee and tax
        // at zero; no file exists at this path then.
        return outputPath; // Fallback to base path if no categories
    }

    /// <summary>
    /// Exports the Internal Breakdown PDF. Returns the output path on success.
    /// </summary>
    public string ExportInternalBreakdown(
        string outputPath,
        AppSettings settings,
        ProjectHeader project,
        RevisionHeader revision,
        RevisionPricing pricing,
        IReadOnlyList<ScopeItem> scope,
        TotalsSnapshot totals)
    {
        // Same folder creation as the proposal export. This export has no split mode and always
        // writes one file at outputPath.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        var doc = new InternalBreakdownGenerator(settings, project, revision, pricing, scope, totals);
        doc.Generate(outputPath);
        return outputPath;
    }

    /// <summary>
    /// Backward compatibility overload: exports customer proposal with minimal parameters.
    /// </summary>
    public string ExportCustomerProposal(
        ProjectHeader project,
        RevisionHeader revision,
        RevisionPricing pricing,
        string outputPath)
    {
        // Fills the missing inputs with a new default AppSettings, an empty scope and a new
        // TotalsSnapshot. It then defers to the full overload, including that overload's
        // split-mode check on the pricing.
        return ExportCustomerProposal(outputPath, new AppSettings(), project, revision, pricing, Array.Empty<ScopeItem>(), new TotalsSnapshot());
    }

    /// <summary>
    /// Backward compatibility overload: exports internal breakdown with minimal parameters.
    /// </summary>
    public string ExportInternalBreakdown(
        ProjectHeader project,
        RevisionHeader revision,
        RevisionPricing pricing,
        string outputPath)
    {
        // Same defaults as the proposal overload. With an empty scope, the internal scope table
        // gets only its header row.
        return ExportInternalBreakdown(outputPath, new AppSettings(), project, revision, pricing, Array.Empty<ScopeItem>(), new TotalsSnapshot());
    }

    // ---------------- Customer proposal core ----------------

    private sealed class CustomerProposalGenerator
    {
        /// <summary>
        /// Holds the inputs for one proposal file. The split export builds a separate generator for
        /// each file, so these readonly fields are fixed for the whole Generate run.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly ProjectHeader _project;
        private readonly RevisionHeader _revision;
        private readonly RevisionPricing _pricing;
        private readonly IReadOnlyList<ScopeItem> _scope;
        private readonly TotalsSnapshot _totals;
        /// <summary>
        /// Falls back to a new default display settings object when pricing or its ProposalDisplay
        /// is null, so the Show flag checks below never read through null.
        /// </summary>
        private readonly ProposalDisplaySettings _display;
        private readonly PdfFont _boldFont;
        private readonly PdfFont _regularFont;
        /// <summary>
        /// Null for a full proposal. It is set to one category for each split file, and that
        /// selects the per-category scope section in Generate.
        /// </summary>
        private readonly SystemCategory? _splitCategory; // Category-specific export

        public CustomerProposalGenerator(
            AppSettings settings,
            ProjectHeader project,
            RevisionHeader revision,
            RevisionPricing pricing,
            IReadOnlyList<ScopeItem> scope,
            TotalsSnapshot totals,
            SystemCategory? splitCategory = null)
        {
            _settings = settings;
            _project = project;
            _revision = revision;
            _pricing = pricing;
            // A null scope becomes an empty array so the LINQ filters below always have a sequence
            // to read; the other inputs are stored as given.
            _scope = scope ?? Array.Empty<ScopeItem>();
            _totals = totals;
            _display = pricing?.ProposalDisplay ?? new ProposalDisplaySettings();
            _boldFont = PdfExporter.CreateBoldFont();
            _regularFont = PdfExporter.CreateRegularFont();
            _splitCategory = splitCategory;
        }

        /// <summary>
        /// Writes the whole proposal in one pass: header, project block, scope section, totals,
        /// optional notes and footer. Empty paragraphs of fixed height act as vertical spacers
        /// between these sections.
        /// </summary>
        public void Generate(string outputPath)
        {
            try
            {
                // PdfWriter opens the output file here, and the layout Document wraps the
                // PdfDocument. The nested usings dispose in reverse order: Document first, then
                // PdfDocument, then the writer.
                using (var writer = new PdfWriter(outputPath))
                using (var pdfDoc = new PdfDocument(writer))
                using (var document = new Document(pdfDoc))
                {
                    // Set document margins
                    document.SetMargins(MarginPoints, MarginPoints, MarginPoints, MarginPoints);

                    // ============ SECTION 1: HEADER ============
                    AddHeader(document);
                    // Spacer heights are in points, the same unit as the margins and column
                    // widths.
                    document.Add(new Paragraph().SetHeight(10));

                    // ============ SECTION 2: PROJECT & CUSTOMER INFO ============
                    AddProjectBlock(document);
                    document.Add(new Paragraph().SetHeight(10));

                    // ============ SECTION 3-4: SCOPE (itemized OR category totals + line items) ============
                    if (_splitCategory.HasValue)
                    {
                        // Category-specific export - show only this category
                        AddItemizedScopeForCategory(document);
                    }
                    else
                    {
                        // The category summary table appears only in the Category
                        // mode. _pricing is dereferenced here without a null check, unlike the
                        // constructor, which tolerates a null pricing.
                        if (_display.ShowCategories && _pricing.ProposalMode == ProposalMode.Category)
                        {
                            AddCategoryTotals(document);
                        }

                        // Line items do not depend on the category summary. With both flags on,
                        // the summary table comes first, followed by the per-category item tables.
                        if (_display.ShowLineItems)
                        {
                            document.Add(new Paragraph().SetHeight(6));
                            AddItemizedScope(document);
                        }
                    }
                    // This spacer before the totals block is added in both the split and the
                    // non-split mode.
                    document.Add(new Paragraph().SetHeight(10));

                    // ============ SECTION 5: TOTALS ============
                    AddTotalsBlock(document);

                    // ============ SECTION 6: ASSUMPTIONS / NOTES ============
                    if (!string.IsNullOrWhiteSpace(_project.AssumptionsNotes))
                    {
                        // The notes section appears only when the project has non-whitespace
                        // notes. The text is printed as entered, as one paragraph at size 10.
                        document.Add(new Paragraph().SetHeight(10));
                        document.Add(new Paragraph("Assumptions / Notes")
                            .SetFont(_boldFont)
                            .SetFontSize(10));
                        document.Add(new Paragraph(_project.AssumptionsNotes)
                            .SetFontSize(10));
                    }

                    // ============ FOOTER ============
                    document.Add(new Paragraph().SetHeight(20));
                    // The footer is added once after all content, as the last paragraph of the
                    // flow, not as a page footer repeated on every page.
                    var footerParagraph = new Paragraph("Powered by JALROREX  •  www.estimating-tool.example")
                        .SetTextAlignment(TextAlignment.CENTER)
                        .SetFontSize(8)
                        .SetFontColor(ColorConstants.DARK_GRAY);
                    document.Add(footerParagraph);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a three-column banner with the company block, the logo and the proposal title.
        /// Under it goes a borderless two-by-two grid with site name, address, site contact and
        /// telephone.
        /// </summary>
        private void AddHeader(Document document)
        {
            // Create 3-column header block
            float col0Width = ContentWidthPoints * 0.38f;
            // Each outer column is 532 × 0.38 = 202.16 points, and 202.16 × 2 + 127.68 = 532.0, so
            // the three columns fill the content width exactly.
            float col1Width = 127.68f; // fixed
            float col2Width = ContentWidthPoints * 0.38f;

            var headerTable = new Table(UnitValue.CreatePointArray(new float[] { col0Width, col1Width, col2Width }));
            headerTable.SetWidth(ContentWidthPoints);
            headerTable.SetBorder(iTextBorders.Border.NO_BORDER);

            // Column 0 - Company name and contact
            var leftCell = new Cell()
                .Add(new Paragraph(_settings.Branding.CompanyName).SetFont(_boldFont).SetFontSize(16))
                .Add(new Paragraph(_settings.Branding.Website ?? "").SetFontSize(8).SetFontColor(ColorConstants.DARK_GRAY))
                .Add(new Paragraph(($"{_settings.Branding.Phone}  {_settings.Branding.Email}").Trim()).SetFontSize(8).SetFontColor(ColorConstants.DARK_GRAY))
                .SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1))
                .SetPadding(8);
            // A missing website prints as an empty paragraph. Phone and email are joined by two
            // spaces and trimmed, so when only one is set no stray spaces remain, and when neither
            // is set the line is empty.
            headerTable.AddCell(leftCell);

            // Column 1 - Logo or blank
            var logoCell = new Cell()
                .SetBorder(iTextBorders.Border.NO_BORDER)
                .SetVerticalAlignment(VerticalAlignment.MIDDLE)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetPadding(4)
                .SetMinWidth(col1Width);

            // The logo is read only when a path is set and the file exists at export time.
            var logoPath = _settings.Branding.LogoPath;
            bool logoLoaded = false;
            if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
            {
                try
                {
                    // Any failure while reading or decoding the image is swallowed. logoLoaded
                    // then stays false, the placeholder below is used and the export carries on.
                    var image = new Image(iText.IO.Image.ImageDataFactory.Create(logoPath));
                    // The image is scaled, keeping its proportions, to fit a box 16 points
                    // narrower than the column (127.68 − 16 = 111.68 wide) and 70 points high.
                    float maxImageWidth = col1Width - 16;
                    float maxImageHeight = 70;
                    image.ScaleToFit(maxImageWidth, maxImageHeight);
                    image.SetHorizontalAlignment(HorizontalAlignment.CENTER);
                    logoCell.Add(image);
                    logoLoaded = true;
                }
                catch (Exception) { }
            }
            if (!logoLoaded)
            {
                // Without a logo, the cell gets a single non-breaking space at font size 1, which
                // gives it content while adding almost no height.
                logoCell.Add(new Paragraph("\u00A0").SetFontSize(1));
            }
            headerTable.AddCell(logoCell);

            // Column 2 - Proposal title and revision
            var rightCell = new Cell()
                .Add(new Paragraph("Customer Proposal").SetFont(_boldFont).SetFontSize(14).SetTextAlignment(TextAlignment.RIGHT))
                .Add(new Paragraph($"Job: {_project.JobName} ({_project.JobNumber})").SetFontSize(7).SetFontColor(ColorConstants.DARK_GRAY).SetTextAlignment(TextAlignment.RIGHT))
                .Add(new Paragraph($"Revision: {_revision.RevisionName}").SetFontSize(7).SetFontColor(ColorConstants.DARK_GRAY).SetTextAlignment(TextAlignment.RIGHT))
                .SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1))
                .SetPadding(8);
            // The title block prints the job name, job number and revision name exactly as stored,
            // with no "(not set)" substitution.
            headerTable.AddCell(rightCell);

            document.Add(headerTable);
            document.Add(new Paragraph().SetHeight(14));

            // Site & contact block
            var siteTable = new Table(new float[] { 266f, 266f });
            // Two 266-point columns add up to 532. Cells fill row by row, so site and address form
            // the first row and contact and telephone the second.
            siteTable.SetWidth(ContentWidthPoints);

            // Safe prints "(not set)" for a blank value, and FormatAddressInline does the same
            // when no address part is usable.
            siteTable.AddCell(new Cell()
                .Add(new Paragraph($"Site: {Safe(_project.SiteName)}"))
                .SetBorder(iTextBorders.Border.NO_BORDER));

            siteTable.AddCell(new Cell()
                .Add(new Paragraph($"Address: {FormatAddressInline(_project)}"))
                .SetBorder(iTextBorders.Border.NO_BORDER));

            siteTable.AddCell(new Cell()
                .Add(new Paragraph($"Site Contact: {Safe(_project.SiteContactName)}"))
                .SetBorder(iTextBorders.Border.NO_BORDER));

            siteTable.AddCell(new Cell()
                .Add(new Paragraph($"Telephone: {Safe(_project.SiteContactPhone)}"))
                .SetBorder(iTextBorders.Border.NO_BORDER));

            document.Add(siteTable);
        }

        /// <summary>
        /// Adds a bordered two-column block: customer details on the left and site details, the
        /// optional site contact and the estimator on the right. A blank customer contact, phone or
        /// email prints as an empty paragraph. Company, site name and estimator go through Safe and
        /// print "(not set)" instead.
        /// </summary>
        private void AddProjectBlock(Document document)
        {
            // Border and padding are set on the table, and the two inner cells are borderless, so
            // the block reads as one box.
            var block = new Table(new float[] { 266f, 266f });
            block.SetWidth(ContentWidthPoints);
            block.SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1));
            block.SetPadding(8);

            // Customer cell
            var customerCell = new Cell()
                .Add(new Paragraph("Customer").SetFont(_boldFont))
                .Add(new Paragraph(Safe(_project.CustomerCompany)))
                .Add(new Paragraph(_project.CustomerContact ?? "").SetFontSize(9))
                .Add(new Paragraph(_project.CustomerPhone ?? "").SetFontSize(9))
                .Add(new Paragraph(_project.CustomerEmail ?? "").SetFontSize(9))
                .SetBorder(iTextBorders.Border.NO_BORDER);
            block.AddCell(customerCell);

            // Site cell
            var siteCell = new Cell()
                .Add(new Paragraph("Site").SetFont(_boldFont))
                .Add(new Paragraph(Safe(_project.SiteName)))
                .Add(new Paragraph(FormatAddressInline(_project)))
                .SetBorder(iTextBorders.Border.NO_BORDER);

            // Add site contact and phone if available
            if (!string.IsNullOrWhiteSpace(_project.SiteContactName) || !string.IsNullOrWhiteSpace(_project.SiteContactPhone))
            {
                // The site contact heading appears when either the name or the phone is set. The
                // missing half then reads "(not set)": a phone with no name prints "(not set)",
                // two spaces, then the phone.
                siteCell.Add(new Paragraph("Site Contact").SetFont(_boldFont).SetMarginTop(4));
                siteCell.Add(new Paragraph($"{Safe(_project.SiteContactName)}  {Safe(_project.SiteContactPhone)}".Trim()));
            }

            // Add estimator
            siteCell.Add(new Paragraph("Estimator").SetFont(_boldFont).SetMarginTop(4));
            // The estimator row is always printed and shows "(not set)" when blank.
            siteCell.Add(new Paragraph(Safe(_project.Estimator)));
            
            block.AddCell(siteCell);

            document.Add(block);
        }

        /// <summary>
        /// Builds one summary row for each category with a positive total, in the fixed customer
        /// order, with optional columns chosen by the display settings. The category column is
        /// always present. Widths, header cells and row cells follow the same flags in the same
        /// order, and they must stay in step or cells shift into the wrong columns.
        /// </summary>
        private void AddCategoryTotals(Document document)
        {
            // With every optional column on, 212.8 + 133 + 53.2 + 53.2 + 79.8 = 532, the full
            // content width.
            var widths = new List<float> { 212.8f }; // Category column
            if (_display.ShowCategoryPrices) widths.Add(133f);
            if (_display.ShowCategoryItemCount) widths.Add(53.2f);
            if (_display.ShowCategoryQuantity) widths.Add(53.2f);
            if (_display.ShowCategoryLaborHours) widths.Add(79.8f);

            var table = new Table(widths.ToArray());
            table.SetWidth(ContentWidthPoints);
            table.SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1));

            table.AddHeaderCell(CreateHeaderCell("Category"));
            if (_display.ShowCategoryPrices) table.AddHeaderCell(CreateHeaderCell("Total", TextAlignment.RIGHT));
            if (_display.ShowCategoryItemCount) table.AddHeaderCell(CreateHeaderCell("Items", TextAlignment.CENTER));
            if (_display.ShowCategoryQuantity) table.AddHeaderCell(CreateHeaderCell("Qty", TextAlignment.RIGHT));
            if (_display.ShowCategoryLaborHours) table.AddHeaderCell(CreateHeaderCell("Hours", TextAlignment.RIGHT));

            // If splitting by category, only show that category; otherwise show all
            var categoriesToShow = _splitCategory.HasValue 
                ? new[] { _splitCategory.Value }
                : CustomerCategoryOrder();

            foreach (var cat in categoriesToShow)
            {
                var total = _totals.CategoryTotals.TryGetValue(cat, out var t) ? t : 0;
                // A category whose total is zero, negative or missing is left out, even if it has
                // items.
                if (total <= 0) continue;

                // The row label comes from CategoryNames.ToDisplay, which also receives the
                // project's custom category name.
                table.AddCell(new Cell().Add(new Paragraph(CategoryNames.ToDisplay(cat, _project.CustomCategoryName))).SetPadding(6));

                if (_display.ShowCategoryPrices)
                {
                    table.AddCell(new Cell().Add(new Paragraph(FormatMoney(total)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(6));
                }

                // Count, quantity and hours are computed from the scope items themselves, not from
                // the totals snapshot, and only items with a positive quantity count.
                var inCat = _scope.Where(s => s.Category == cat && s.Quantity > 0).ToList();
                if (_display.ShowCategoryItemCount)
                {
                    table.AddCell(new Cell().Add(new Paragraph(inCat.Count.ToString()).SetTextAlignment(TextAlignment.CENTER)).SetPadding(6));
                }
                if (_display.ShowCategoryQuantity)
                {
                    var qty = inCat.Sum(s => s.Quantity);
                    table.AddCell(new Cell().Add(new Paragraph(qty.ToString("F2")).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(6));
                }
                if (_display.ShowCategoryLaborHours)
                {
                    // Hours are extended per item before summing. For example, quantity 3 at 1.5
                    // hours and quantity 2 at 0.5 hours give 4.5 + 1 = 5.50.
                    var hrs = inCat.Sum(s => s.Quantity * s.LaborHours);
                    table.AddCell(new Cell().Add(new Paragraph(hrs.ToString("F2")).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(6));
                }
            }

            document.Add(table);
        }

        /// <summary>
        /// Prints the split category's heading and its item table whatever ShowLineItems and
        /// ShowCategories say, using the same optional columns as the full itemized scope. For the
        /// General category it then adds the General Conditions table when a travel-type charge is
        /// positive.
        /// </summary>
        private void AddItemizedScopeForCategory(Document document)
        {
            // Generate calls this method only when a split category is set; this return covers any
            // other caller.
            if (!_splitCategory.HasValue) return;

            var cat = _splitCategory.Value;
            // Section heading - category name with service/general suffix
            document.Add(new Paragraph(CategoryNames.ToDisplay(cat, _project.CustomCategoryName))
                .SetFont(_boldFont)
                .SetFontSize(12)
                .SetMarginBottom(6));

            // Add items for this category
            var itemsInCategory = _scope.Where(x => x.Category == cat && x.Quantity > 0).ToList();
            // With no positive-quantity items the table is skipped, but the heading above is still
            // printed. A General file with fees only therefore shows the heading and no item
            // table.
            if (itemsInCategory.Count > 0)
            {
                    // Widths, header cells and row cells are each built from the same six flags in
                    // the same order. Description is always included, so the table always has at
                    // least one column.
                    var columnWidths = new List<float>();
                    // Quantity (optional)
                    if (_display.ShowLineItemQuantity)
                    {
                        // The quantity column reuses the 40-point margin constant as its width.
                        columnWidths.Add(MarginPoints); // Small column for qty
                    }
                    // Description (always show)
                    columnWidths.Add(186.2f);
                    // Labor Task (optional)
                    if (_display.ShowLineItemLaborTask)
                    {
                        columnWidths.Add(79.8f);
                    }
                    // Labor Hrs (optional)
                    if (_display.ShowLineItemLaborHours)
                    {
                        columnWidths.Add(50f);
                    }
                    // Material Price (optional)
                    if (_display.ShowLineItemMaterialPrice)
                    {
                        columnWidths.Add(60f);
                    }
                    // Labor Price (optional)
                    if (_display.ShowLineItemLaborPrice)
                    {
                        columnWidths.Add(60f);
                    }
                    // Total Price (optional)
                    if (_display.ShowLineItemTotalPrice)
                    {
                        columnWidths.Add(60f);
                    }

                    var itemTable = new Table(columnWidths.ToArray());
                    itemTable.SetWidth(ContentWidthPoints);
                    itemTable.SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1));

                    // Header
                    if (_display.ShowLineItemQuantity)
                    {
                        itemTable.AddHeaderCell(CreateHeaderCell("Qty", TextAlignment.RIGHT));
                    }
                    itemTable.AddHeaderCell(CreateHeaderCell("Description", TextAlignment.LEFT));
                    if (_display.ShowLineItemLaborTask)
                    {
                        itemTable.AddHeaderCell(CreateHeaderCell("Labor Task", TextAlignment.LEFT));
                    }
                    if (_display.ShowLineItemLaborHours)
                    {
                        itemTable.AddHeaderCell(CreateHeaderCell("Hrs", TextAlignment.RIGHT));
                    }
                    if (_display.ShowLineItemMaterialPrice)
                    {
                        itemTable.AddHeaderCell(CreateHeaderCell("Material", TextAlignment.RIGHT));
                    }
                    if (_display.ShowLineItemLaborPrice)
                    {
                        itemTable.AddHeaderCell(CreateHeaderCell("Labor", TextAlignment.RIGHT));
                    }
                    if (_display.ShowLineItemTotalPrice)
                    {
                        itemTable.AddHeaderCell(CreateHeaderCell("Total", TextAlignment.RIGHT));
                    }

                    foreach (var item in itemsInCategory)
                    {
                        if (_display.ShowLineItemQuantity)
                        {
                            // The format "0.##" drops trailing zeros, so 2.50 prints as 2.5 and 3
                            // prints as 3.
                            itemTable.AddCell(new Cell()
                                .Add(new Paragraph(item.Quantity.ToString("0.##")).SetTextAlignment(TextAlignment.RIGHT))
                                .SetPadding(4)
                                .SetFontSize(9));
                        }
                        itemTable.AddCell(new Cell()
                            .Add(new Paragraph(item.Description))
                            .SetPadding(4)
                            .SetFontSize(9));
                        if (_display.ShowLineItemLaborTask)
                        {
                            itemTable.AddCell(new Cell()
                                .Add(new Paragraph(item.LaborTask ?? ""))
                                .SetPadding(4)
                                .SetFontSize(9));
                        }
                        if (_display.ShowLineItemLaborHours)
                        {
                            // Hours shown are quantity times per-unit hours, for example 4 × 0.75
                            // = 3.00.
                            var laborHours = item.Quantity * item.LaborHours;
                            itemTable.AddCell(new Cell()
                                .Add(new Paragraph(laborHours.ToString("F2")).SetTextAlignment(TextAlignment.RIGHT))
                                .SetPadding(4)
                                .SetFontSize(9));
                        }
                        if (_display.ShowLineItemMaterialPrice)
                        {
                            // The money cells show the item's extended material, labor and total
                            // sell values as stored on the item; nothing is recalculated here.
                            itemTable.AddCell(new Cell()
                                .Add(new Paragraph(FormatMoney(item.MaterialSellExtended)).SetTextAlignment(TextAlignment.RIGHT))
                                .SetPadding(4)
                                .SetFontSize(9));
                        }
                        if (_display.ShowLineItemLaborPrice)
                        {
                            itemTable.AddCell(new Cell()
                                .Add(new Paragraph(FormatMoney(item.LaborSellExtended)).SetTextAlignment(TextAlignment.RIGHT))
                                .SetPadding(4)
                                .SetFontSize(9));
                        }
                        if (_display.ShowLineItemTotalPrice)
                        {
                            itemTable.AddCell(new Cell()
                                .Add(new Paragraph(FormatMoney(item.ExtendedTotal)).SetTextAlignment(TextAlignment.RIGHT))
                                .SetPadding(4)
                                .SetFontSize(9));
                        }
                    }

                    document.Add(itemTable);
            }

            // Add General Conditions for category proposals (only General category)
            if (cat == SystemCategory.General)
            {
                // Only add General Conditions if there are non-zero values
                bool hasGeneralConditions = _totals.TravelFee > 0 || _totals.LodgingFee > 0 || _totals.SupportTechFee > 0 || 
                                           _totals.LadderFee > 0 || _totals.LiftFee > 0 || _totals.Rentals > 0;

                // Only the travel-type charges decide this. CAD, admin, programming and tax print
                // in the totals block instead, so a General file that has only those shows no
                // General Conditions table.
                if (hasGeneralConditions)
                {
                    document.Add(new Paragraph().SetHeight(6));

                    // Section heading
                    document.Add(new Paragraph("General Conditions")
                        .SetFont(_boldFont)
                        .SetFontSize(10)
                        .SetMarginTop(4));

                    AddGeneralConditionsTable(document);
                }
            }
        }

        /// <summary>
        /// Prints one item table for each category that has positive-quantity items, in customer
        /// order, each with an optional heading. It then appends the General Conditions section.
        /// </summary>
        private void AddItemizedScope(Document document)
        {
            // Group by category
            var categoryOrder = CustomerCategoryOrder();
            // Groups are sorted by each category's position in the customer order; a category
            // absent from that list would get index −1 and sort first. The order list is rebuilt
            // with ToList for every key compared.
            var grouped = _scope
                .Where(x => x.Quantity > 0)
                .GroupBy(x => x.Category)
                .OrderBy(g => categoryOrder.ToList().IndexOf(g.Key));

            foreach (var cat in grouped)
            {
                // Headings follow ShowCategories, but the tables are printed either way, so with
                // headings off the category tables follow one another without labels.
                if (_display.ShowCategories)
                {
                    // Section heading - category name with service/general suffix
                    document.Add(new Paragraph(CategoryNames.ToDisplay(cat.Key, _project.CustomCategoryName))
                        .SetFont(_boldFont)
                        .SetFontSize(10)
                        .SetMarginTop(6));
                }

                // Create table with fixed column widths
                var columnWidths = new List<float>();
                // Quantity (optional)
                if (_display.ShowLineItemQuantity)
                {
                    columnWidths.Add(MarginPoints);
                }
                // Description (always show)
                columnWidths.Add(186.2f);
                // Labor Task (optional)
                if (_display.ShowLineItemLaborTask)
                {
                    columnWidths.Add(79.8f);
                }
                // Labor Hrs (optional)
                if (_display.ShowLineItemLaborHours)
                {
                    columnWidths.Add(50f);
                }
                // Material Price (optional)
                if (_display.ShowLineItemMaterialPrice)
                {
                    columnWidths.Add(60f);
                }
                // Labor Price (optional)
                if (_display.ShowLineItemLaborPrice)
                {
                    columnWidths.Add(60f);
                }
                // Total Price (optional)
                if (_display.ShowLineItemTotalPrice)
                {
                    columnWidths.Add(60f);
                }

                var itemTable = new Table(columnWidths.ToArray());
                itemTable.SetWidth(ContentWidthPoints);
                itemTable.SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1));

                // Header
                if (_display.ShowLineItemQuantity)
                {
                    itemTable.AddHeaderCell(CreateHeaderCell("Qty", TextAlignment.RIGHT));
                }
                itemTable.AddHeaderCell(CreateHeaderCell("Description", TextAlignment.LEFT));
                if (_display.ShowLineItemLaborTask)
                {
                    itemTable.AddHeaderCell(CreateHeaderCell("Labor Task", TextAlignment.LEFT));
                }
                if (_display.ShowLineItemLaborHours)
                {
                    itemTable.AddHeaderCell(CreateHeaderCell("Hrs", TextAlignment.RIGHT));
                }
                if (_display.ShowLineItemMaterialPrice)
                {
                    itemTable.AddHeaderCell(CreateHeaderCell("Material", TextAlignment.RIGHT));
                }
                if (_display.ShowLineItemLaborPrice)
                {
                    itemTable.AddHeaderCell(CreateHeaderCell("Labor", TextAlignment.RIGHT));
                }
                if (_display.ShowLineItemTotalPrice)
                {
                    itemTable.AddHeaderCell(CreateHeaderCell("Total", TextAlignment.RIGHT));
                }

                foreach (var item in cat)
                {
                    if (_display.ShowLineItemQuantity)
                    {
                        itemTable.AddCell(new Cell()
                            .Add(new Paragraph(item.Quantity.ToString("0.##")).SetTextAlignment(TextAlignment.RIGHT))
                            .SetPadding(4)
                            .SetFontSize(9));
                    }
                    itemTable.AddCell(new Cell()
                        .Add(new Paragraph(item.Description))
                        .SetPadding(4)
                        .SetFontSize(9));
                    if (_display.ShowLineItemLaborTask)
                    {
                        itemTable.AddCell(new Cell()
                            .Add(new Paragraph(item.LaborTask ?? ""))
                            .SetPadding(4)
                            .SetFontSize(9));
                    }
                    if (_display.ShowLineItemLaborHours)
                    {
                        var laborHours = item.Quantity * item.LaborHours;
                        itemTable.AddCell(new Cell()
                            .Add(new Paragraph(laborHours.ToString("F2")).SetTextAlignment(TextAlignment.RIGHT))
                            .SetPadding(4)
                            .SetFontSize(9));
                    }
                    if (_display.ShowLineItemMaterialPrice)
                    {
                        itemTable.AddCell(new Cell()
                            .Add(new Paragraph(FormatMoney(item.MaterialSellExtended)).SetTextAlignment(TextAlignment.RIGHT))
                            .SetPadding(4)
                            .SetFontSize(9));
                    }
                    if (_display.ShowLineItemLaborPrice)
                    {
                        itemTable.AddCell(new Cell()
                            .Add(new Paragraph(FormatMoney(item.LaborSellExtended)).SetTextAlignment(TextAlignment.RIGHT))
                            .SetPadding(4)
                            .SetFontSize(9));
                    }
                    if (_display.ShowLineItemTotalPrice)
                    {
                        itemTable.AddCell(new Cell()
                            .Add(new Paragraph(FormatMoney(item.ExtendedTotal)).SetTextAlignment(TextAlignment.RIGHT))
                            .SetPadding(4)
                            .SetFontSize(9));
                    }
                }

                document.Add(itemTable);
            }

            // Add General Conditions table
            if (_display.ShowLineItems)
            {
                // This method runs only when ShowLineItems is set. The heading and table are
                // therefore added on every full proposal that shows line items, even when every
                // charge is zero and the table holds only its header row.
                document.Add(new Paragraph("General Conditions")
                    .SetFont(_boldFont)
                    .SetFontSize(10)
                    .SetMarginTop(10));
                AddGeneralConditionsTable(document);
            }
        }

        /// <summary>
        /// Two columns, 372.4 + 159.6 = 532. Rows are added only for positive amounts, in a fixed
        /// order, with rentals last.
        /// </summary>
        private void AddGeneralConditionsTable(Document document)
        {
            var table = new Table(new float[] { 372.4f, 159.6f });
            table.SetWidth(ContentWidthPoints);
            table.SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1));

            table.AddHeaderCell(CreateHeaderCell("Item"));
            table.AddHeaderCell(CreateHeaderCell("Amount", TextAlignment.RIGHT));

            AddRowIfPositive(table, "Travel", _totals.TravelFee);
            AddRowIfPositive(table, "Lodging", _totals.LodgingFee);
            AddRowIfPositive(table, "Support Technician", _totals.SupportTechFee);
            AddRowIfPositive(table, "Ladder Work (>6ft)", _totals.LadderFee);
            AddRowIfPositive(table, "Lift Work", _totals.LiftFee);

            // Show detailed rentals breakdown
            var rentalsList = _pricing.Adders?.Rentals ?? new List<RentalLine>();
            if (rentalsList.Any(r => (r?.Amount ?? 0) > 0))
            {
                foreach (var rental in rentalsList.Where(x => x != null && x.Amount > 0))
                {
                    AddRowIfPositive(table, "Rentals: " + rental.Name, rental.Amount);
                }
            }
            else
            {
                // Fallback to the total rental amount from TotalsSnapshot
                AddRowIfPositive(table, "Rentals", _totals.Rentals);
            }

            document.Add(table);
        }

        /// <summary>
        /// Prints Subtotal, each positive fee and the tax, then a bold Grand Total. The subtotal is
        /// recomputed as the sum of all category totals in the snapshot. The grand total is taken
        /// from the snapshot as it stands, so whoever builds the snapshot decides what the grand
        /// total includes.
        /// </summary>
        private void AddTotalsBlock(Document document)
        {
            var totalsTable = new Table(new float[] { 345.8f, 186.2f });
            // A left margin of 186.2 points plus a width of 345.8 points gives 532, which pushes
            // the block against the right margin.
            totalsTable.SetWidth(345.8f);
            totalsTable.SetMarginLeft(186.2f);
            totalsTable.SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1));

            var subtotal = _totals.CategoryTotals.Values.Sum();
            AddTotalsRow(totalsTable, "Subtotal", subtotal);

            if (_totals.CadFee > 0)
                AddTotalsRow(totalsTable, "CAD / As-Built Fee", _totals.CadFee);
            if (_totals.AdminFee > 0)
                AddTotalsRow(totalsTable, "Administrative Fee", _totals.AdminFee);
            if (_totals.ProgrammingFee > 0)
                AddTotalsRow(totalsTable, "Programming Fee", _totals.ProgrammingFee);
            if (_totals.Tax > 0)
                AddTotalsRow(totalsTable, "Tax", _totals.Tax);

            AddTotalsRow(totalsTable, "Grand Total", _totals.GrandTotal, isBold: true);

            document.Add(totalsTable);
        }

        private void AddRowIfPositive(Table table, string label, decimal amount)
        {
            // A zero or negative amount produces no row at all. Both cells are added or neither,
            // which keeps the two-column grid aligned.
            if (amount <= 0) return;
            table.AddCell(new Cell().Add(new Paragraph(label)).SetPadding(4).SetFontSize(9));
            table.AddCell(new Cell().Add(new Paragraph(FormatMoney(amount)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
        }

        /// <summary>
        /// Always adds a label cell and an amount cell; isBold only switches both paragraphs to the
        /// bold font.
        /// </summary>
        private void AddTotalsRow(Table table, string label, decimal amount, bool isBold = false)
        {
            var labelPara = new Paragraph(label).SetFontSize(10);
            var amountPara = new Paragraph(FormatMoney(amount)).SetTextAlignment(TextAlignment.RIGHT).SetFontSize(10);

            if (isBold)
            {
                labelPara.SetFont(_boldFont);
                amountPara.SetFont(_boldFont);
            }

            table.AddCell(new Cell().Add(labelPara).SetPadding(6));
            table.AddCell(new Cell().Add(amountPara).SetPadding(6));
        }

        /// <summary>
        /// Header cells share one style: bold, size 10, on a light gray background with 6-point
        /// padding. Alignment defaults to left.
        /// </summary>
        private Cell CreateHeaderCell(string text, TextAlignment alignment = TextAlignment.LEFT)
        {
            return new Cell()
                .Add(new Paragraph(text).SetFont(_boldFont).SetFontSize(10).SetTextAlignment(alignment))
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .SetPadding(6);
        }

        /// <summary>
        /// The format "C2" uses the current culture's currency symbol and two decimals, so the
        /// output depends on the machine's regional settings.
        /// </summary>
        private static string FormatMoney(decimal v) => v.ToString("C2");

        /// <summary>
        /// A null, empty or whitespace value prints as "(not set)"; any other value is trimmed.
        /// </summary>
        private static string Safe(string? s) => string.IsNullOrWhiteSpace(s) ? "(not set)" : s.Trim();

        /// <summary>
        /// Joins the street line and a "City, State Zip" line with a space. The city line is
        /// trimmed of spaces, then of commas. With only a city X set, "X,  " becomes "X," and then
        /// "X". With city, state and zip all empty it becomes empty and is dropped. With no usable
        /// part at all the result is "(not set)".
        /// </summary>
        private static string FormatAddressInline(ProjectHeader p)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(p.SiteAddress)) parts.Add(p.SiteAddress.Trim());
            var cityLine = $"{p.SiteCity}, {p.SiteState} {p.SiteZip}".Trim().Trim(',');
            if (!string.IsNullOrWhiteSpace(cityLine)) parts.Add(cityLine);
            return parts.Count == 0 ? "(not set)" : string.Join(" ", parts);
        }

        /// <summary>
        /// Fixed display order for customer output, with General last. It is a lazy iterator, so
        /// each enumeration walks the sequence again.
        /// </summary>
        private static IEnumerable<SystemCategory> CustomerCategoryOrder()
        {
            yield return SystemCategory.CCTV;
            yield return SystemCategory.Access;
            yield return SystemCategory.Intrusion;
            yield return SystemCategory.FireAlarm;
            yield return SystemCategory.Data;
            yield return SystemCategory.Audio;
            yield return SystemCategory.Custom;
            yield return SystemCategory.General;
        }
    }

    // ---------------- Internal breakdown ----------------

    private sealed class InternalBreakdownGenerator
    {
        /// <summary>
        /// Holds the inputs for one internal breakdown. Unlike the proposal generator it has no
        /// display settings and no split category, so every section is always printed.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly ProjectHeader _project;
        private readonly RevisionHeader _revision;
        private readonly RevisionPricing _pricing;
        private readonly IReadOnlyList<ScopeItem> _scope;
        private readonly TotalsSnapshot _totals;
        private readonly PdfFont _boldFont;
        private readonly PdfFont _regularFont;

        public InternalBreakdownGenerator(
            AppSettings settings,
            ProjectHeader project,
            RevisionHeader revision,
            RevisionPricing pricing,
            IReadOnlyList<ScopeItem> scope,
            TotalsSnapshot totals)
        {
            _settings = settings;
            _project = project;
            _revision = revision;
            _pricing = pricing;
            // A null scope becomes an empty array; the other inputs are stored as given.
            _scope = scope ?? Array.Empty<ScopeItem>();
            _totals = totals;
            _boldFont = PdfExporter.CreateBoldFont();
            _regularFont = PdfExporter.CreateRegularFont();
        }

        /// <summary>
        /// Writes a two-cell header with the company name and a job and revision caption, then the
        /// overhead and profit table, the full scope table and the footer, in that fixed order.
        /// </summary>
        public void Generate(string outputPath)
        {
            try
            {
                using (var writer = new PdfWriter(outputPath))
                using (var pdfDoc = new PdfDocument(writer))
                using (var document = new Document(pdfDoc))
                {
                    document.SetMargins(MarginPoints, MarginPoints, MarginPoints, MarginPoints);

                    // The two header halves are 266 points each, 532 in all.
                    var header = new Table(new float[] { 266f, 266f });
                    header.AddCell(new Cell().Add(new Paragraph(_settings.Branding.CompanyName).SetFont(_boldFont).SetFontSize(14)).SetBorder(iTextBorders.Border.NO_BORDER));
                    // The job and revision names are concatenated as stored; a null name adds
                    // nothing to the caption.
                    header.AddCell(new Cell().Add(new Paragraph("Internal Breakdown • " + _project.JobName + " • " + _revision.RevisionName).SetFont(_boldFont).SetFontSize(10).SetTextAlignment(TextAlignment.RIGHT)).SetBorder(iTextBorders.Border.NO_BORDER));
                    document.Add(header);
                    document.Add(new Paragraph().SetHeight(12));

                    AddOpTable(document);
                    document.Add(new Paragraph().SetHeight(12));
                    AddScopeTable(document);

                    document.Add(new Paragraph().SetHeight(20));
                    // The same single footer line as the proposal, placed once after the scope
                    // table.
                    var footerPara = new Paragraph("Powered by JALROREX  •  www.estimating-tool.example")
                        .SetTextAlignment(TextAlignment.CENTER)
                        .SetFontSize(8)
                        .SetFontColor(ColorConstants.DARK_GRAY);
                    document.Add(footerPara);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists, for each category, the base, overhead, profit, tech payout and adjusted total
        /// from the snapshot. Summary rows follow for the subtotal, each positive fee, the tax and
        /// the grand total.
        /// </summary>
        private void AddOpTable(Document document)
        {
            document.Add(new Paragraph("Overhead & Profit Summary (Internal)").SetFont(_boldFont).SetFontSize(10));
            // Six columns: 133 + 5 × 79.8 = 532.
            var table = new Table(new float[] { 133f, 79.8f, 79.8f, 79.8f, 79.8f, 79.8f });
            table.SetWidth(ContentWidthPoints);
            table.SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1));

            table.AddHeaderCell(CreateHeaderCell("Category", TextAlignment.LEFT));
            table.AddHeaderCell(CreateHeaderCell("Base", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Overhead", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Profit", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Tech Payout", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Adj Total", TextAlignment.RIGHT));

            // Categories run in enum declaration order, not in the customer order, and General is
            // included like any other.
            foreach (var cat in Enum.GetValues<SystemCategory>())
            {
                var baseMat = _totals.CategoryBaseSubtotals.TryGetValue(cat, out var b) ? b : 0;
                var oh = _totals.CategoryOverhead.TryGetValue(cat, out var o) ? o : 0;
                var pr = _totals.CategoryProfit.TryGetValue(cat, out var p) ? p : 0;
                var tech = _totals.CategoryTechPayout.TryGetValue(cat, out var t) ? t : 0;
                var total = _totals.CategoryTotals.TryGetValue(cat, out var tot) ? tot : 0;
                // A row is skipped only when both base and total are zero or less; a category with
                // a positive base but a zero total still appears.
                if (baseMat <= 0 && total <= 0) continue;

                table.AddCell(new Cell().Add(new Paragraph(CategoryNames.ToDisplay(cat, _project.CustomCategoryName))).SetPadding(4).SetFontSize(9));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(baseMat)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(oh)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(pr)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(tech)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(total)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
            }

            // As in the proposal, the subtotal is the sum of every category total, while the Grand
            // Total row uses the snapshot's stored figure.
            var subtotal = _totals.CategoryTotals.Values.Sum();
            table.AddCell(new Cell().Add(new Paragraph("Subtotal").SetFont(_boldFont)).SetPadding(4).SetFontSize(9));
            // Each summary row is one label cell, four borderless fillers and one amount cell, six
            // cells in all, so the amount lands under Adj Total.
            for (int i = 0; i < 4; i++) table.AddCell(new Cell().SetBorder(iTextBorders.Border.NO_BORDER));
            table.AddCell(new Cell().Add(new Paragraph(FormatMoney(subtotal)).SetFont(_boldFont).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));

            // Fee and tax rows appear only for positive amounts, the same rule the customer totals
            // block uses.
            if (_totals.CadFee > 0)
            {
                table.AddCell(new Cell().Add(new Paragraph("CAD / As-Built Fee")).SetPadding(4).SetFontSize(9));
                for (int i = 0; i < 4; i++) table.AddCell(new Cell().SetBorder(iTextBorders.Border.NO_BORDER));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(_totals.CadFee)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
            }
            if (_totals.AdminFee > 0)
            {
                table.AddCell(new Cell().Add(new Paragraph("Administrative Fee")).SetPadding(4).SetFontSize(9));
                for (int i = 0; i < 4; i++) table.AddCell(new Cell().SetBorder(iTextBorders.Border.NO_BORDER));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(_totals.AdminFee)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
            }
            if (_totals.ProgrammingFee > 0)
            {
                table.AddCell(new Cell().Add(new Paragraph("Programming Fee")).SetPadding(4).SetFontSize(9));
                for (int i = 0; i < 4; i++) table.AddCell(new Cell().SetBorder(iTextBorders.Border.NO_BORDER));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(_totals.ProgrammingFee)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
            }
            if (_totals.Tax > 0)
            {
                table.AddCell(new Cell().Add(new Paragraph("Tax")).SetPadding(4).SetFontSize(9));
                for (int i = 0; i < 4; i++) table.AddCell(new Cell().SetBorder(iTextBorders.Border.NO_BORDER));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(_totals.Tax)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));
            }

            table.AddCell(new Cell().Add(new Paragraph("Grand Total").SetFont(_boldFont)).SetPadding(4).SetFontSize(9));
            for (int i = 0; i < 4; i++) table.AddCell(new Cell().SetBorder(iTextBorders.Border.NO_BORDER));
            table.AddCell(new Cell().Add(new Paragraph(FormatMoney(_totals.GrandTotal)).SetFont(_boldFont).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(4).SetFontSize(9));

            document.Add(table);
        }

        private void AddScopeTable(Document document)
        {
            document.Add(new Paragraph("Scope Items (Sell breakdown)").SetFont(_boldFont).SetFontSize(10));
            // Eleven widths for the eleven header cells and the eleven cells of each item row. Two
            // of them reuse the 40-point margin constant, for the Mk% and Hrs columns.
            var table = new Table(new float[] { 45f, 30f, 30f, 106.4f, 50f, MarginPoints, 50f, MarginPoints, 50f, 50f, 50f });
            table.SetWidth(ContentWidthPoints);
            table.SetBorder(new iTextBorders.SolidBorder(ColorConstants.LIGHT_GRAY, 1));

            table.AddHeaderCell(CreateHeaderCell("Cat", TextAlignment.CENTER));
            table.AddHeaderCell(CreateHeaderCell("Qty", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Unit", TextAlignment.CENTER));
            table.AddHeaderCell(CreateHeaderCell("Description", TextAlignment.LEFT));
            table.AddHeaderCell(CreateHeaderCell("Mat Cost", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Mk%", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Mat Sell", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Hrs", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Rate", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Labor Sell", TextAlignment.RIGHT));
            table.AddHeaderCell(CreateHeaderCell("Total", TextAlignment.RIGHT));

            // Only positive-quantity items are listed, in scope order, with all categories mixed
            // in one table.
            foreach (var s in _scope.Where(x => x.Quantity > 0))
            {
                table.AddCell(new Cell().Add(new Paragraph(ShortCat(s.Category))).SetPadding(3).SetFontSize(8));
                table.AddCell(new Cell().Add(new Paragraph(s.Quantity.ToString("0.##")).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(3).SetFontSize(8));
                table.AddCell(new Cell().Add(new Paragraph(s.Unit)).SetPadding(3).SetFontSize(8));
                table.AddCell(new Cell().Add(new Paragraph(s.Description)).SetPadding(3).SetFontSize(8));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(s.BaseMaterialCost)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(3).SetFontSize(8));
                // The markup percent prints as a plain number with up to two decimals and no
                // percent sign, for example 15.5.
                table.AddCell(new Cell().Add(new Paragraph(s.MaterialMarkupPercent.ToString("0.##")).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(3).SetFontSize(8));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(s.MaterialSellExtended)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(3).SetFontSize(8));
                // Unlike the customer tables, Hrs here is the per-unit labor hours, not quantity
                // times hours; the extended amount shows in Labor Sell.
                table.AddCell(new Cell().Add(new Paragraph(s.LaborHours.ToString("0.##")).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(3).SetFontSize(8));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(s.LaborRate)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(3).SetFontSize(8));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(s.LaborSellExtended)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(3).SetFontSize(8));
                table.AddCell(new Cell().Add(new Paragraph(FormatMoney(s.ExtendedTotal)).SetTextAlignment(TextAlignment.RIGHT)).SetPadding(3).SetFontSize(8));
            }

            document.Add(table);
        }

        private static Cell CreateHeaderCell(string text, TextAlignment alignment = TextAlignment.LEFT)
        {
            // The method is static, so it cannot use the instance's bold font and gets one from
            // the factory helper on each call. The style is smaller than the proposal's: size 9
            // with 4-point padding.
            var boldFont = PdfExporter.CreateBoldFont();
            return new Cell()
                .Add(new Paragraph(text).SetFont(boldFont).SetFontSize(9).SetTextAlignment(alignment))
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .SetPadding(4);
        }

        /// <summary>
        /// Short codes keep the 45-point category column narrow; any category not listed falls back
        /// to its enum name.
        /// </summary>
        private static string ShortCat(SystemCategory c) => c switch
        {
            SystemCategory.CCTV => "CCTV",
            SystemCategory.Access => "AC",
            SystemCategory.Intrusion => "IN",
            SystemCategory.FireAlarm => "FA",
            SystemCategory.Data => "DATA",
            SystemCategory.Audio => "AUD",
            SystemCategory.Custom => "CUST",
            SystemCategory.General => "GEN",
            _ => c.ToString()
        };

        /// <summary>
        /// The same culture-dependent currency format as the proposal's.
        /// </summary>
        private static string FormatMoney(decimal v) => v.ToString("C2");
    }
}
