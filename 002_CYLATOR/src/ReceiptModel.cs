/// <summary>
/// The receipt as the POS posts it. JSON names are the camelCase forms of these properties. The
/// Show* flags default to true, so a receipt that leaves them out still prints its branch and
/// cashier lines.
/// </summary>
public class ReceiptModel
{
    public string CompanyName { get; set; } = "";
    public string CompanyDescription { get; set; } = "";
    public string? ReceiptLogoBase64 { get; set; }
    public string BranchName { get; set; } = "";
    public string BranchAddress { get; set; } = "";
    public string BranchPhone { get; set; } = "";
    public string TaxNumber { get; set; } = "";
    public string ReceiptTitle { get; set; } = "";
    public string DocumentType { get; set; } = "";
    public string BillNumber { get; set; } = "";
    public string BillDate { get; set; } = "";
    public string BillTime { get; set; } = "";
    public string OriginalBillNumber { get; set; } = "";
    public string OriginalBillDate { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public bool IsWalkInCustomer { get; set; }
    public string CashierName { get; set; } = "";
    public string SalesmanCode { get; set; } = "";
    public string SalesmanName { get; set; } = "";
    public bool ShowBranchName { get; set; } = true;
    public bool ShowBranchAddress { get; set; } = true;
    public bool ShowBranchPhone { get; set; } = true;
    public bool ShowCashier { get; set; } = true;
    public bool ShowSalesman { get; set; } = true;
    public bool ShowWalkInCustomer { get; set; } = true;
    public decimal GrossAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal NetAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal ChangeAmount { get; set; }
    public decimal RefundAmount { get; set; }
    public decimal BalanceAmount { get; set; }
    public decimal CurrentInvoiceBalanceAmount { get; set; }
    public decimal PreviousOutstandingAmount { get; set; }
    public decimal TotalOutstandingAmount { get; set; }
    public string FooterText { get; set; } = "";
    public List<ReceiptItemModel> Items { get; set; } = new();
    public List<ReceiptPaymentModel> Payments { get; set; } = new();
    public ReceiptLayoutOptions Layout { get; set; } = new();

    /// <summary>
    /// Applies the receipt options that the Manager saves in the "Layout" section. Only keys that
    /// are present change the receipt; a blank footer takes the configured one.
    /// </summary>
    public void ApplyLayoutSettings(IConfiguration configuration)
    {
        Layout ??= new();
        ShowBranchName = configuration.GetValue("Layout:ShowBranchName", ShowBranchName);
        ShowBranchAddress = configuration.GetValue("Layout:ShowBranchAddress", ShowBranchAddress);
        ShowBranchPhone = configuration.GetValue("Layout:ShowBranchPhone", ShowBranchPhone);
        ShowCashier = configuration.GetValue("Layout:ShowCashier", ShowCashier);
        ShowSalesman = configuration.GetValue("Layout:ShowSalesman", ShowSalesman);
        ShowWalkInCustomer = configuration.GetValue("Layout:ShowWalkInCustomer", ShowWalkInCustomer);
        if (!configuration.GetValue("Layout:ShowLogo", true)) ReceiptLogoBase64 = null;
        if (configuration.GetValue<bool?>("Layout:CompactLineSpacing") is bool compact) Layout.Style = compact ? "COMPACT" : "";
        if (string.IsNullOrWhiteSpace(FooterText)) FooterText = configuration["Layout:FooterText"] ?? FooterText;
        Layout.ShowBarcode = configuration.GetValue("Layout:ShowBarcode", Layout.ShowBarcode);
        Layout.ShowLineNumbers = configuration.GetValue("Layout:ShowLineNumbers", Layout.ShowLineNumbers);
        Layout.DiscountDisplay = configuration["Layout:DiscountDisplay"] ?? Layout.DiscountDisplay;
        for (int index = 0; index < (Items?.Count ?? 0); index++) if (Items![index] is { } item) item.LineNumber = (index + 1).ToString();
    }
}

public class ReceiptItemModel
{
    public string LineNumber { get; set; } = "";
    public string Name { get; set; } = "";
    public string Barcode { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal LineNetAmount { get; set; }
}

public class ReceiptPaymentModel
{
    public string MethodName { get; set; } = "";
    public decimal Amount { get; set; }
}

/// <summary>
/// Receipt-wide options that the layout template's conditions read as Layout.*. Style "COMPACT"
/// tightens the line spacing. DiscountDisplay is SUMMARY, ITEMIZED, BOTH or NONE.
/// </summary>
public class ReceiptLayoutOptions
{
    public string Style { get; set; } = "";
    public bool ShowBarcode { get; set; }
    public bool ShowLineNumbers { get; set; }
    public string DiscountDisplay { get; set; } = "SUMMARY";
}
