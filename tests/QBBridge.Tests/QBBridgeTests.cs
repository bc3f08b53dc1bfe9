/*
 * Each test starts the built bridge DLL under the dotnet host as a child process and points it at
 * a company file through QB_COMPANY_FILE. It then checks the exit code, the JSON or XML on
 * standard output and the text on standard error. The "all" export runs once and is shared by
 * every test that reads from it; the other tests start their own runs. Small helpers pull property
 * names in order, find one record by id and collect one string field from each record of an array.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace QBBridge.Tests;

/// <summary>Runs the built qb-bridge as the MyBooks app does, on the sample company (stubs/company.xml).</summary>
public class QBBridgeTests
{
    /// <summary>
    /// The sample company file is looked up beside the test binaries, so the build must copy it
    /// into the output directory.
    /// </summary>
    private static readonly string Company = Path.Combine(AppContext.BaseDirectory, "company.xml");

    /// <summary>
    /// Key order matters: the export tests compare whole key sequences with Assert.Equal, so the
    /// JSON must list these keys in this order, then TxnKeys, then clearedStatuses.
    /// </summary>
    private static readonly string[] ListKeys =
    {
        "company", "accounts", "customers", "vendors", "employees", "items", "classes", "terms",
        "paymentMethods", "shipMethods", "customerMessages", "salesTaxCodes", "customerTypes", "vendorTypes",
        "priceLevels", "salesReps", "templates", "todos", "jobTypes", "currencies",
    };

    private static readonly string[] TxnKeys =
    {
        "checks", "deposits", "transfers", "creditCardCharges", "creditCardCredits",
        "estimates", "salesOrders", "invoices", "salesReceipts", "creditMemos", "receivePayments", "charges", "arRefunds",
        "purchaseOrders", "bills", "itemReceipts", "billPaymentChecks", "billPaymentCards", "vendorCredits", "salesTaxPayments",
        "inventoryAdjustments", "buildAssemblies", "journalEntries", "timeTracking",
    };

    /// <summary>
    /// The default Lazy is thread-safe, so the process starts only once even if several tests ask
    /// for it at the same time. If the export fails, the exception is cached and every test using
    /// All fails with it.
    /// </summary>
    private static readonly Lazy<JsonElement> All = new(() => Export("all"));

    private static (int Code, string Out, string Err) Run(string companyFile, params string[] args)
    {
        // Both streams are redirected so the tests can assert on output and error text separately.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "qb-bridge.dll"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        // This sets the variable only in the child's environment, so tests with different company
        // files do not affect each other.
        psi.Environment["QB_COMPANY_FILE"] = companyFile;
        using var process = Process.Start(psi)!;
        // Standard error is drained in the background while standard output is read. Reading them
        // one after the other could hang if the child fills the error pipe while the test is still
        // waiting on output.
        var err = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // Both streams have reached their end here, so waiting only makes sure the process has
        // exited and ExitCode can be read.
        process.WaitForExit();
        return (process.ExitCode, output, err.Result);
    }

    private static JsonElement Export(string type)
    {
        var (code, output, err) = Run(Company, "export", type);
        // On a nonzero exit, the child's standard error becomes the failure message.
        Assert.True(code == 0, err);
        return JsonDocument.Parse(output).RootElement;
    }

    private static string[] Keys(JsonElement json) => json.EnumerateObject().Select(p => p.Name).ToArray();

    /// <summary>
    /// Single throws on zero matches or on more than one, so a lookup also checks that the id is
    /// unique.
    /// </summary>
    private static JsonElement Find(JsonElement array, string idName, string id) =>
        array.EnumerateArray().Single(e => e.GetProperty(idName).GetString() == id);

    /// <summary>
    /// GetProperty throws if any record lacks the field, so this also checks that the field is
    /// present in every record.
    /// </summary>
    private static string[] Strings(JsonElement array, string name) =>
        array.EnumerateArray().Select(e => e.GetProperty(name).GetString()!).ToArray();

    // ─── The commands ────────────────────────────────────────

    [Fact]
    public void Test_ConnectsToTheCompany()
    {
        var (code, output, _) = Run(Company, "test");

        Assert.Equal(0, code);
        Assert.True(JsonDocument.Parse(output).RootElement.GetProperty("success").GetBoolean());
    }

    [Fact]
    public void ExportAll_GivesEveryListAndTransactionWithTheCompanyRecords()
    {
        var all = All.Value;

        // Comparing whole sequences checks the key order as well as the set of keys.
        Assert.Equal(ListKeys.Concat(TxnKeys).Append("clearedStatuses"), Keys(all));
        Assert.Equal("Harbor Bakery", all.GetProperty("company").GetProperty("companyName").GetString());
        Assert.Equal(new[] { "10-A", "11-A", "12-A", "13-A", "14-A" }, Strings(all.GetProperty("accounts"), "listID"));
        Assert.Equal(new[] { "Mill Supply Co", "Coastal Power" }, Strings(all.GetProperty("vendors"), "name"));
        Assert.Equal("Biweekly", all.GetProperty("employees")[0].GetProperty("payPeriod").GetString());
        Assert.Equal(new[] { "Net 15" }, Strings(all.GetProperty("terms"), "name"));
        Assert.Equal(new[] { "100-X", "101-X" }, Strings(all.GetProperty("checks"), "txnID"));
        Assert.Equal(new[] { "120-X", "121-X" }, Strings(all.GetProperty("invoices"), "txnID"));
        Assert.Equal(45.50m, all.GetProperty("receivePayments")[0].GetProperty("amount").GetDecimal());
        Assert.Equal("PT2H0M", all.GetProperty("timeTracking")[0].GetProperty("duration").GetString());
        // A type with no records still appears, as an empty array.
        Assert.Equal(0, all.GetProperty("transfers").GetArrayLength());
    }

    [Fact]
    public void ExportLists_GivesNoTransactions()
    {
        var lists = Export("lists");

        Assert.Equal(ListKeys.Append("clearedStatuses"), Keys(lists));
        Assert.Equal(2, lists.GetProperty("customers").GetArrayLength());
    }

    [Fact]
    public void ExportTransactions_GivesNoLists()
    {
        var txns = Export("transactions");

        Assert.Equal(TxnKeys.Append("clearedStatuses"), Keys(txns));
        Assert.Equal("J-7", txns.GetProperty("journalEntries")[0].GetProperty("number").GetString());
    }

    [Fact]
    public void ExportOneList_GivesOnlyThatList()
    {
        var customers = Export("Customers");

        Assert.Equal(new[] { "customers", "clearedStatuses" }, Keys(customers));
        Assert.Equal(new[] { "20-C", "21-C" }, Strings(customers.GetProperty("customers"), "listID"));
    }

    [Fact]
    public void DebugXml_PrintsOneRawRecordAndTheClearedStatusFindings()
    {
        // The argument is a raw request name. Standard output carries the response XML, and
        // standard error carries the cleared-status probe messages.
        var (code, output, err) = Run(Company, "debug-xml", "CheckQueryRq");

        Assert.Equal(0, code);
        // The other tests show two checks, 100-X and 101-X, but only one CheckRet comes back, so
        // the command returns a single record.
        var check = Assert.Single(XDocument.Parse(output).Descendants("CheckRet"));
        Assert.Equal("100-X", check.Element("TxnID")!.Value);
        Assert.Contains("ClearedStatus FOUND in bare query!", err);
        Assert.Contains("=== IncludeRetElement ClearedStatus ===", err);
        Assert.Contains("ClearedStatus FOUND!", err);
    }

    [Fact]
    public void Errors_GiveUsageUnknownCommandOrTheQuickBooksHint()
    {
        // With no arguments, the run exits with code 1 and prints usage on standard error.
        var none = Run(Company);
        Assert.Equal(1, none.Code);
        Assert.StartsWith("Usage:", none.Err);

        var unknown = Run(Company, "import");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Unknown command: import", unknown.Err);

        // A company file that does not exist makes the session fail to open. That exits with code
        // 2 and writes a JSON error to standard output, not to standard error.
        var closed = Run(Path.Combine(AppContext.BaseDirectory, "no-such-company.xml"), "export", "all");
        Assert.Equal(2, closed.Code);
        var error = JsonDocument.Parse(closed.Out).RootElement;
        Assert.Equal("QuickBooks is not running or no company file is open.", error.GetProperty("error").GetString());
        Assert.Equal("COMException", error.GetProperty("type").GetString());
    }

    // ─── The rules the exports rest on ───────────────────────

    [Fact]
    public void ClearedStatuses_ComeFromTheReportColumnsAndTheCheckElement()
    {
        var all = All.Value;

        var report = all.GetProperty("clearedStatuses").EnumerateArray()
            .Select(e => e.GetProperty("txnID").GetString() + "=" + e.GetProperty("status").GetString());
        // The report lists 110-X, an id that does not appear among the checks, so cleared statuses
        // are not limited to check records.
        Assert.Equal(new[] { "100-X=Cleared", "101-X=NotCleared", "110-X=Pending" }, report);
        // A check with no status gives an empty string rather than a missing property.
        Assert.Equal(new[] { "Cleared", "" }, Strings(all.GetProperty("checks"), "clearedStatus"));
    }

    [Fact]
    public void LineItems_FollowTheTransactionType()
    {
        var all = All.Value;

        // Assert.Single also returns the one element, so its fields can be checked next.
        var checkLine = Assert.Single(all.GetProperty("checks")[0].GetProperty("lines").EnumerateArray());
        Assert.Equal("13-A", checkLine.GetProperty("accountListID").GetString());
        Assert.Equal("Electricity", checkLine.GetProperty("description").GetString());

        var chargeLine = Assert.Single(all.GetProperty("creditCardCharges")[0].GetProperty("lines").EnumerateArray());
        Assert.Equal("Baking trays", chargeLine.GetProperty("description").GetString());

        var depositLine = Assert.Single(all.GetProperty("deposits")[0].GetProperty("lines").EnumerateArray());
        Assert.Equal(45.50m, depositLine.GetProperty("amount").GetDecimal());

        var invoiceLines = all.GetProperty("invoices")[0].GetProperty("lines");
        Assert.Equal(new[] { "Delivery", "Paper bag" }, Strings(invoiceLines, "itemName"));
        Assert.Equal(62m, invoiceLines[1].GetProperty("quantity").GetDecimal());
        Assert.Equal(0.25m, invoiceLines[1].GetProperty("rate").GetDecimal());
        // A rate of 0.125 keeps all three decimals, so rates pass through without rounding to
        // cents.
        Assert.Equal(0.125m, all.GetProperty("invoices")[1].GetProperty("lines")[1].GetProperty("rate").GetDecimal());

        Assert.Equal(new[] { "Flour" }, Strings(all.GetProperty("bills")[0].GetProperty("lines"), "description"));

        var journal = all.GetProperty("journalEntries")[0].GetProperty("lines");
        Assert.Equal(new[] { "13-A", "12-A" }, Strings(journal, "accountListID"));
        // Each journal line has exactly one of isDebit and isCredit set, so the two flags are
        // complementary.
        Assert.Equal(new[] { true, false }, journal.EnumerateArray().Select(l => l.GetProperty("isDebit").GetBoolean()));
        Assert.Equal(new[] { false, true }, journal.EnumerateArray().Select(l => l.GetProperty("isCredit").GetBoolean()));
    }

    [Fact]
    public void PaymentsAndInvoices_AreLinked()
    {
        var all = All.Value;

        var applied = Assert.Single(all.GetProperty("receivePayments")[0].GetProperty("appliedTo").EnumerateArray());
        Assert.Equal("120-X", applied.GetProperty("txnID").GetString());
        Assert.Equal("Invoice", applied.GetProperty("txnType").GetString());
        Assert.Equal(45.50m, applied.GetProperty("amount").GetDecimal());

        var invoices = all.GetProperty("invoices");
        // Seen from the invoice, the linked payment has a negative amount, -45.50, while the
        // payment's own applied amount is positive.
        var linked = Assert.Single(Find(invoices, "txnID", "120-X").GetProperty("linkedTxns").EnumerateArray());
        Assert.Equal("130-X", linked.GetProperty("txnID").GetString());
        Assert.Equal(-45.50m, linked.GetProperty("amount").GetDecimal());
        // An invoice with no links still carries linkedTxns, as an empty array.
        Assert.Equal(0, Find(invoices, "txnID", "121-X").GetProperty("linkedTxns").GetArrayLength());
    }

    [Fact]
    public void Items_ReadPriceCostAndAccountsUnderEitherSchema()
    {
        var items = All.Value.GetProperty("items");

        // The service item has a price and one income account.
        var service = Find(items, "listID", "50-I");
        Assert.Equal("Service", service.GetProperty("type").GetString());
        Assert.Equal("Local delivery", service.GetProperty("description").GetString());
        Assert.Equal(15m, service.GetProperty("price").GetDecimal());
        Assert.Equal("12-A", service.GetProperty("incomeAccountListID").GetString());

        // The non-inventory item has a price and a cost, plus both an income and an expense
        // account, so each record shape fills the same output fields.
        var bag = Find(items, "listID", "51-I");
        Assert.Equal("NonInventory", bag.GetProperty("type").GetString());
        Assert.Equal("Paper bag", bag.GetProperty("description").GetString());
        Assert.Equal(0.25m, bag.GetProperty("price").GetDecimal());
        Assert.Equal(0.10m, bag.GetProperty("cost").GetDecimal());
        Assert.Equal("12-A", bag.GetProperty("incomeAccountListID").GetString());
        Assert.Equal("13-A", bag.GetProperty("expenseAccountListID").GetString());
    }

    [Fact]
    public void Text_WithQuotesAndNewlines_IsEscaped()
    {
        var customers = All.Value.GetProperty("customers");

        // Parsing the output as JSON must decode the escaped quotes and newline back to the
        // original text, which shows the exporter escaped them correctly.
        Assert.Equal("Joe's \"Dockside\" Cafe", Find(customers, "listID", "20-C").GetProperty("fullName").GetString());
        Assert.Equal("Deliver before 7am.\nUse the side door.", Find(customers, "listID", "21-C").GetProperty("notes").GetString());
    }
}
