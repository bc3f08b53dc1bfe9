/*
 * Command-line bridge that opens a QBXML session with a locally running QuickBooks through the
 * QBXMLRP2 COM request processor, sends query requests, and prints the results as one JSON
 * document on standard output, while progress and diagnostics go to standard error. Main
 * dispatches to a connection test, an export, or a raw-XML dump. Each of these opens the
 * connection with Connect, passes the same session ticket to every ProcessRequest call, and closes
 * it with Disconnect in a finally block. The export path builds JSON by hand in StringBuilders:
 * each section exporter parses the XML response with XmlDocument, reads fields through the Node,
 * Nested, Dec and Bool helpers, and escapes text with Esc. Append wraps each section so that one
 * failing query still leaves its key in the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using QBXMLRP2Lib;

namespace EvviNo.MyBooks.QBBridge;

class Program
{
    /// <summary>
    /// Passed as the application name to OpenConnection2; the access-denied hint in Main asks the
    /// user to authorize the application under this name.
    /// </summary>
    private const string AppName = "MyBooks";
    /// <summary>
    /// Written into the qbxml version processing instruction of every request built by
    /// BuildRequest, so all requests in a run use the same schema version.
    /// </summary>
    private const string QBXMLVersion = "13.0";

    /// <summary>
    /// Returns the exit code: 0 when a command completes, 1 for a missing or unknown command, and 2
    /// when an exception escapes a command. Every outcome with code 2 is also reported as a
    /// single-line JSON object on standard output, so a caller can parse stdout the same way for
    /// success and failure.
    /// </summary>
    static int Main(string[] args)
    {
        // With no arguments nothing connects; the usage text goes to stderr and the exit code is
        // 1.
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Usage: qb-bridge.exe <test|export> [type]");
            return 1;
        }

        try
        {
            // Only the command name is lowercased here, so "TEST" and "test" behave the same.
            switch (args[0].ToLower())
            {
                case "test":
                    return TestConnection();
                case "export":
                {
                    // The section name is lowercased and defaults to "all", which ExportData
                    // treats as lists plus transactions; an unrecognized name is not rejected here
                    // and reaches ExportData as is.
                    var type = args.Length > 1 ? args[1].ToLower() : "all";
                    return ExportData(type);
                }
                // This command is not in the usage text. Its argument keeps its original case
                // because it is inserted verbatim as the request element name, e.g. "debug-xml
                // CheckQueryRq".
                case "debug-xml":
                {
                    // Debug: dump raw QBXML response for a query type
                    var type = args.Length > 1 ? args[1] : "ReceivePaymentQueryRq";
                    return DebugRawXml(type);
                }
                default:
                    Console.Error.WriteLine($"Unknown command: {args[0]}");
                    return 1;
            }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // Give a clear message when QuickBooks isn't reachable
            var hint = ex.Message;
            // The three HRESULTs are compared after an unchecked cast because ErrorCode is a
            // signed int. Any other code keeps the exception's own message as the hint.
            if (ex.ErrorCode == unchecked((int)0x80040408))
                hint = "QuickBooks is not running or no company file is open.";
            else if (ex.ErrorCode == unchecked((int)0x80040414))
                hint = "Access denied. Please authorize MyBooks in QuickBooks.";
            else if (ex.ErrorCode == unchecked((int)0x80040422))
                hint = "QuickBooks is busy (a modal dialog may be open).";
            // The JSON is written by hand, so the hint goes through Esc to keep quotes and
            // newlines from breaking it. ErrorCode is printed as a signed decimal, so these codes
            // appear as negative numbers.
            Console.WriteLine($"{{\"error\":\"{Esc(hint)}\",\"type\":\"COMException\",\"code\":\"{ex.ErrorCode}\"}}");
            return 2;
        }
        catch (Exception ex)
        {
            // Any other exception, including an XML parse error from a response, produces the same
            // shape without the code field.
            Console.WriteLine($"{{\"error\":\"{Esc(ex.Message)}\",\"type\":\"{ex.GetType().Name}\"}}");
            return 2;
        }
    }

    // ─── Connection ──────────────────────────────────────────

    private static RequestProcessor2 Connect(out string ticket)
    {
        // OpenConnection2 must succeed before BeginSession; the returned ticket identifies the
        // session and has to accompany every later ProcessRequest and the final EndSession.
        // Callers enter their try block only after Connect returns, so if either call here throws,
        // no Disconnect runs and the exception goes straight to Main's handlers.
        var rp = new RequestProcessor2Class();
        // The first argument is the application ID and the second is AppName; localQBD selects a
        // local desktop connection.
        rp.OpenConnection2("MyBooksQBBridge", AppName, QBXMLRPConnectionType.localQBD);
        ticket = rp.BeginSession("", QBFileMode.qbFileOpenDoNotCare);
        return rp;
    }

    private static void Disconnect(RequestProcessor2 rp, string ticket)
    {
        // Each step has its own empty catch so a failed EndSession still lets CloseConnection run,
        // and so that, when called from a finally block, a cleanup error never replaces an
        // exception that is already propagating.
        try { rp.EndSession(ticket); } catch { }
        try { rp.CloseConnection(); } catch { }
    }

    /// <summary>
    /// Sends the same query three times with different bodies, each limited to one returned record
    /// by MaxReturned, to show which request options make ClearedStatus appear. Only the first
    /// response goes to standard output; the other two and all section labels go to standard error,
    /// so stdout holds just one raw XML document.
    /// </summary>
    private static int DebugRawXml(string queryType)
    {
        var rp = Connect(out var ticket);
        try
        {
            // Test with IncludeLineItems
            Console.Error.WriteLine("=== WITH IncludeLineItems ===");
            
            var bodyWithLines = "<MaxReturned>1</MaxReturned><IncludeLineItems>true</IncludeLineItems>";
            var xmlWithLines = rp.ProcessRequest(ticket, BuildRequest(queryType, bodyWithLines));
            Console.WriteLine(xmlWithLines);
            
            // Test bare query (no flags)
            Console.Error.WriteLine("\n=== BARE (no flags) ===");
            var bodyBare = "<MaxReturned>1</MaxReturned>";
            var xmlBare = rp.ProcessRequest(ticket, BuildRequest(queryType, bodyBare));
            // A plain substring test on the whole response, so the element name appearing anywhere
            // in it counts as found.
            Console.Error.WriteLine(xmlBare.Contains("ClearedStatus")
                ? "ClearedStatus FOUND in bare query!"
                : "ClearedStatus NOT in bare query");
            
            // Test IncludeRetElement for ClearedStatus
            Console.Error.WriteLine("\n=== IncludeRetElement ClearedStatus ===");
            // IncludeRetElement restricts each returned record to the listed elements; this is the
            // same body AppendTxn uses for its cleared-status pre-pass.
            var bodyRet = "<MaxReturned>1</MaxReturned><IncludeRetElement>TxnID</IncludeRetElement><IncludeRetElement>ClearedStatus</IncludeRetElement>";
            var xmlRet = rp.ProcessRequest(ticket, BuildRequest(queryType, bodyRet));
            Console.Error.WriteLine(xmlRet.Contains("ClearedStatus") ? "ClearedStatus FOUND!" : "ClearedStatus NOT found");
            Console.Error.WriteLine(xmlRet);
            
            return 0;
        }
        finally
        {
            // Runs whether or not one of the three requests threw, so the session is closed before
            // the exception reaches Main.
            Disconnect(rp, ticket);
        }
    }

    // ─── Test ────────────────────────────────────────────────

    private static int TestConnection()
    {
        var rp = Connect(out var ticket);
        try
        {
            // The company query is sent only to prove a round trip works, and its response is
            // discarded. A failure surfaces as an exception caught in Main, giving exit code 2 and
            // the error JSON instead of the success JSON below.
            rp.ProcessRequest(ticket, BuildRequest("CompanyQueryRq", ""));
            Console.WriteLine("{\"success\":true,\"message\":\"Connected to QuickBooks successfully.\"}");
            return 0;
        }
        finally { Disconnect(rp, ticket); }
    }

    // ─── Export ──────────────────────────────────────────────

    private static int ExportData(string table)
    {
        // Picks sections by the table argument and writes them as keys of one JSON object in the
        // fixed order of the calls below, with the shared first flag deciding where commas go. All
        // sections use this one session. For example, "accounts" gives
        // {"accounts":[...],"clearedStatuses":[...]}, "lists" gives every list section and no
        // transactions, and an unrecognized name gives only clearedStatuses.
        var rp = Connect(out var ticket);
        try
        {
            var sb = new StringBuilder("{");
            bool first = true;
            // "all" turns on both flags, "lists" sets only wantAll, and "transactions" sets only
            // wantTxns.
            bool wantAll = table == "all" || table == "lists";
            bool wantTxns = table == "all" || table == "transactions";

            // Each exporter is passed as a lambda so Append can run it inside its own try block.
            // The company section is a JSON object; every other section is an array.
            if (wantAll || table == "company") Append(sb, ref first, "company", () => ExportCompany(rp, ticket));
            if (wantAll || table == "accounts") Append(sb, ref first, "accounts", () => ExportAccounts(rp, ticket));
            if (wantAll || table == "customers") Append(sb, ref first, "customers", () => ExportCustomers(rp, ticket));
            if (wantAll || table == "vendors") Append(sb, ref first, "vendors", () => ExportVendors(rp, ticket));
            if (wantAll || table == "employees") Append(sb, ref first, "employees", () => ExportEmployees(rp, ticket));
            if (wantAll || table == "items") Append(sb, ref first, "items", () => ExportItems(rp, ticket));
            // Classes, terms and the other simple lists share one exporter that emits listID,
            // fullName, name and isActive; the request and record element names are passed per
            // list.
            if (wantAll || table == "classes") Append(sb, ref first, "classes", () => ExportSimpleList(rp, ticket, "ClassQueryRq", "ClassRet"));
            if (wantAll || table == "terms") Append(sb, ref first, "terms", () => ExportSimpleList(rp, ticket, "TermsQueryRq", "TermsRet"));
            if (wantAll || table == "paymentmethods") Append(sb, ref first, "paymentMethods", () => ExportSimpleList(rp, ticket, "PaymentMethodQueryRq", "PaymentMethodRet"));
            if (wantAll || table == "shipmethods") Append(sb, ref first, "shipMethods", () => ExportSimpleList(rp, ticket, "ShipMethodQueryRq", "ShipMethodRet"));
            if (wantAll || table == "customermessages") Append(sb, ref first, "customerMessages", () => ExportSimpleList(rp, ticket, "CustomerMsgQueryRq", "CustomerMsgRet"));
            // Sales tax codes have no fullName here and carry isTaxable, so they use their own
            // exporter.
            if (wantAll || table == "salestaxcodes") Append(sb, ref first, "salesTaxCodes", () => ExportSalesTaxCodes(rp, ticket));
            if (wantAll || table == "customertypes") Append(sb, ref first, "customerTypes", () => ExportSimpleList(rp, ticket, "CustomerTypeQueryRq", "CustomerTypeRet"));
            if (wantAll || table == "vendortypes") Append(sb, ref first, "vendorTypes", () => ExportSimpleList(rp, ticket, "VendorTypeQueryRq", "VendorTypeRet"));
            if (wantAll || table == "pricelevels") Append(sb, ref first, "priceLevels", () => ExportSimpleList(rp, ticket, "PriceLevelQueryRq", "PriceLevelRet"));
            if (wantAll || table == "salesreps") Append(sb, ref first, "salesReps", () => ExportSimpleList(rp, ticket, "SalesRepQueryRq", "SalesRepRet"));
            if (wantAll || table == "templates") Append(sb, ref first, "templates", () => ExportSimpleList(rp, ticket, "TemplateQueryRq", "TemplateRet"));
            // ExportToDos catches its own failures and returns an empty array, so this key reports
            // done even when the query fails.
            if (wantAll || table == "todos") Append(sb, ref first, "todos", () => ExportToDos(rp, ticket));
            if (wantAll || table == "jobtypes") Append(sb, ref first, "jobTypes", () => ExportSimpleList(rp, ticket, "JobTypeQueryRq", "JobTypeRet"));
            if (wantAll || table == "currencies") Append(sb, ref first, "currencies", () => ExportSimpleList(rp, ticket, "CurrencyQueryRq", "CurrencyRet"));

            // AppendTxn builds each request body from the request name and, for the five banking
            // types, runs a separate cleared-status query before the main one. Time tracking goes
            // straight through Append with its own exporter.
            if (wantTxns)
            {
                // Banking transactions (these support ClearedStatus)
                AppendTxn(sb, ref first, "checks", rp, ticket, "CheckQueryRq", "CheckRet", "Check");
                AppendTxn(sb, ref first, "deposits", rp, ticket, "DepositQueryRq", "DepositRet", "Deposit");
                AppendTxn(sb, ref first, "transfers", rp, ticket, "TransferQueryRq", "TransferRet", "Transfer");
                AppendTxn(sb, ref first, "creditCardCharges", rp, ticket, "CreditCardChargeQueryRq", "CreditCardChargeRet", "CreditCardCharge");
                AppendTxn(sb, ref first, "creditCardCredits", rp, ticket, "CreditCardCreditQueryRq", "CreditCardCreditRet", "CreditCardCredit");

                // Sales transactions
                AppendTxn(sb, ref first, "estimates", rp, ticket, "EstimateQueryRq", "EstimateRet", "Estimate");
                AppendTxn(sb, ref first, "salesOrders", rp, ticket, "SalesOrderQueryRq", "SalesOrderRet", "SalesOrder");
                AppendTxn(sb, ref first, "invoices", rp, ticket, "InvoiceQueryRq", "InvoiceRet", "Invoice");
                AppendTxn(sb, ref first, "salesReceipts", rp, ticket, "SalesReceiptQueryRq", "SalesReceiptRet", "SalesReceipt");
                AppendTxn(sb, ref first, "creditMemos", rp, ticket, "CreditMemoQueryRq", "CreditMemoRet", "CreditMemo");
                AppendTxn(sb, ref first, "receivePayments", rp, ticket, "ReceivePaymentQueryRq", "ReceivePaymentRet", "ReceivePayment");
                AppendTxn(sb, ref first, "charges", rp, ticket, "ChargeQueryRq", "ChargeRet", "Charge");
                AppendTxn(sb, ref first, "arRefunds", rp, ticket, "ARRefundCreditCardQueryRq", "ARRefundCreditCardRet", "ARRefund");

                // Purchasing transactions
                AppendTxn(sb, ref first, "purchaseOrders", rp, ticket, "PurchaseOrderQueryRq", "PurchaseOrderRet", "PurchaseOrder");
                AppendTxn(sb, ref first, "bills", rp, ticket, "BillQueryRq", "BillRet", "Bill");
                AppendTxn(sb, ref first, "itemReceipts", rp, ticket, "ItemReceiptQueryRq", "ItemReceiptRet", "ItemReceipt");
                AppendTxn(sb, ref first, "billPaymentChecks", rp, ticket, "BillPaymentCheckQueryRq", "BillPaymentCheckRet", "BillPaymentCheck");
                AppendTxn(sb, ref first, "billPaymentCards", rp, ticket, "BillPaymentCreditCardQueryRq", "BillPaymentCreditCardRet", "BillPaymentCreditCard");
                AppendTxn(sb, ref first, "vendorCredits", rp, ticket, "VendorCreditQueryRq", "VendorCreditRet", "VendorCredit");
                AppendTxn(sb, ref first, "salesTaxPayments", rp, ticket, "SalesTaxPaymentCheckQueryRq", "SalesTaxPaymentCheckRet", "SalesTaxPaymentCheck");

                // Inventory / Jobs / Time
                AppendTxn(sb, ref first, "inventoryAdjustments", rp, ticket, "InventoryAdjustmentQueryRq", "InventoryAdjustmentRet", "InventoryAdjustment");
                AppendTxn(sb, ref first, "buildAssemblies", rp, ticket, "BuildAssemblyQueryRq", "BuildAssemblyRet", "BuildAssembly");
                AppendTxn(sb, ref first, "journalEntries", rp, ticket, "JournalEntryQueryRq", "JournalEntryRet", "JournalEntry");
                // Time tracking records are exported with their own field set, not through
                // ExportTxnGeneric, so they carry no lines, appliedTo or linkedTxns keys.
                Append(sb, ref first, "timeTracking", () => ExportTimeTracking(rp, ticket));
            }

            // Cleared statuses from a bank-account detail report
            Append(sb, ref first, "clearedStatuses", () => ExportClearedStatuses(rp, ticket));

            // Every section runs inside Append, which catches its failures, and the AppendTxn
            // pre-pass has its own catch, so once the connection is open the object is closed here
            // and stdout receives a complete document.
            sb.Append("}");
            Console.WriteLine(sb.ToString());
            return 0;
        }
        finally { Disconnect(rp, ticket); }
    }

    // ─── Helpers ─────────────────────────────────────────────

    /// <summary>Append a list to the JSON object, logging errors to stderr.</summary>
    private static void Append(StringBuilder sb, ref bool first, string key, Func<string> export)
    {
        // The key is printed to stderr before the export runs; " done" or " SKIPPED (...)"
        // completes the same line afterward.
        Console.Error.Write($"  {key}...");
        try
        {
            // The export runs before anything is written for this key, so a failure leaves no
            // partial text in sb; the catch then writes an empty array in its place.
            var data = export();
            // A comma goes before every key except the first written, which keeps the object valid
            // whatever subset of sections ran.
            if (!first) sb.Append(",");
            first = false;
            sb.Append($"\"{key}\":");
            sb.Append(data);
            Console.Error.WriteLine(" done");
        }
        catch (Exception ex)
        {
            // Write an empty array so the key still appears
            if (!first) sb.Append(",");
            first = false;
            // Even the company section, normally an object, becomes [] on failure, so the value
            // type of that key depends on whether the query succeeded.
            sb.Append($"\"{key}\":[]");
            Console.Error.WriteLine($" SKIPPED ({ex.Message})");
        }
    }

    /// <summary>Append a transaction list with IncludeRetElement for ClearedStatus.
    /// For banking transaction types that support ClearedStatus (Check, Deposit, Transfer,
    /// CreditCardCharge, CreditCardCredit), a prior IncludeRetElement pass gathers TxnID→ClearedStatus.</summary>
    private static void AppendTxn(StringBuilder sb, ref bool first, string key,
                                   RequestProcessor2 rp, string ticket,
                                   string queryRq, string retNode, string txnType)
    {
        // The request body starts empty and, for most types, asks for line items. The exclusions
        // are matched partly by substring and partly by exact name: "TransferQueryRq" and
        // "ARRefundCreditCardQueryRq" get no IncludeLineItems, while "CheckQueryRq" does.
        var body = "";
        if (!queryRq.Contains("Transfer") && !queryRq.Contains("TimeTracking")
            && queryRq != "ChargeQueryRq" && !queryRq.Contains("ARRefund")
            && !queryRq.Contains("BuildAssembly"))
            body += "<IncludeLineItems>true</IncludeLineItems>";
        
        // Linked transactions — For types that support LinkedTxn in QBXML schema.
        if (queryRq == "InvoiceQueryRq" || queryRq == "EstimateQueryRq" || queryRq == "SalesOrderQueryRq" ||
            queryRq == "CreditMemoQueryRq" || queryRq == "PurchaseOrderQueryRq" || queryRq == "BillQueryRq" ||
            queryRq == "VendorCreditQueryRq")
            body += "<IncludeLinkedTxns>true</IncludeLinkedTxns>";

        // For banking transactions, query TxnID+ClearedStatus via IncludeRetElement
        // so we can merge it into the main results (QBXML doesn't include it in main body)
        bool supportsClearedStatus = queryRq == "CheckQueryRq" || queryRq == "DepositQueryRq" ||
                                      queryRq == "TransferQueryRq" || queryRq == "CreditCardChargeQueryRq" ||
                                      queryRq == "CreditCardCreditQueryRq";
        // Stays null when the pre-pass is skipped or throws, which ExportTxnGeneric treats as no
        // map. It is created only once the pre-pass response has parsed and SelectNodes returned a
        // list.
        Dictionary<string, string>? clearedMap = null;

        if (supportsClearedStatus)
        {
            try
            {
                // The pre-pass body carries no IncludeLineItems or IncludeLinkedTxns;
                // IncludeRetElement limits each returned record to the two listed elements.
                var clearedBody = "<IncludeRetElement>TxnID</IncludeRetElement>" +
                                 "<IncludeRetElement>ClearedStatus</IncludeRetElement>";
                var clearedReq = BuildRequest(queryRq, clearedBody);
                var clearedXml = rp.ProcessRequest(ticket, clearedReq);
                var clearedDoc = new XmlDocument();
                clearedDoc.LoadXml(clearedXml);
                // "//" plus the record name matches those records anywhere in the response, e.g.
                // every CheckRet in the response document.
                var clearedNodes = clearedDoc.SelectNodes("//" + retNode);
                if (clearedNodes != null)
                {
                    clearedMap = new Dictionary<string, string>();
                    foreach (XmlNode n in clearedNodes)
                    {
                        var txnId = Node(n, "TxnID");
                        var cleared = Node(n, "ClearedStatus");
                        // Records missing either value are left out; a TxnID seen twice keeps the
                        // status of its last occurrence.
                        if (!string.IsNullOrEmpty(txnId) && !string.IsNullOrEmpty(cleared))
                            clearedMap[txnId] = cleared;
                    }
                }
                // Prints 0 when the map is null. This line appears before the section's own
                // progress line from Append, because the pre-pass runs first.
                Console.Error.WriteLine($"  {key}: got {clearedMap?.Count ?? 0} cleared statuses");
            }
            catch (Exception ex)
            {
                // A failed pre-pass is only logged; the main query still runs and the section
                // simply has no fallback statuses.
                Console.Error.WriteLine($"  {key}: ClearedStatus query failed: {ex.Message}");
            }
        }

        // Run the main query
        var xmlReq = BuildRequest(queryRq, body);
        // The request text is built here but sent only inside the lambda, so a failing main query
        // is caught by Append and becomes an empty array for this key.
        Append(sb, ref first, key, () => ExportTxnGeneric(rp, ticket, xmlReq, retNode, txnType, clearedMap));
    }

    // ─── Company ─────────────────────────────────────────────

    private static string ExportCompany(RequestProcessor2 rp, string ticket)
    {
        // An empty CompanyQueryRq body is sent. When no CompanyRet is found the section is an
        // empty object rather than an array or null.
        var xmlReq = BuildRequest("CompanyQueryRq", "");
        var xmlResp = rp.ProcessRequest(ticket, xmlReq);
        var doc = new XmlDocument(); doc.LoadXml(xmlResp);
        var node = doc.SelectSingleNode("//CompanyRet");
        if (node == null) return "{}";

        var sb = new StringBuilder("{");
        // Every company field is a string, with a missing element becoming "" through Node or
        // Nested, so the object always carries the same eighteen keys.
        sb.Append($"\"companyName\":\"{Esc(Node(node, "CompanyName"))}\",");
        sb.Append($"\"legalCompanyName\":\"{Esc(Node(node, "LegalCompanyName"))}\",");
        sb.Append($"\"ein\":\"{Esc(Node(node, "EIN"))}\",");
        sb.Append($"\"phone\":\"{Esc(Node(node, "Phone"))}\",");
        sb.Append($"\"email\":\"{Esc(Node(node, "Email"))}\",");
        sb.Append($"\"addr1\":\"{Esc(Nested(node, "Address", "Addr1"))}\",");
        sb.Append($"\"addr2\":\"{Esc(Nested(node, "Address", "Addr2"))}\",");
        sb.Append($"\"city\":\"{Esc(Nested(node, "Address", "City"))}\",");
        sb.Append($"\"state\":\"{Esc(Nested(node, "Address", "State"))}\",");
        sb.Append($"\"zip\":\"{Esc(Nested(node, "Address", "PostalCode"))}\",");
        sb.Append($"\"country\":\"{Esc(Nested(node, "Address", "Country"))}\",");
        sb.Append($"\"fax\":\"{Esc(Node(node, "Fax"))}\",");
        sb.Append($"\"website\":\"{Esc(Node(node, "WebSite"))}\",");
        sb.Append($"\"companyType\":\"{Esc(Node(node, "CompanyType"))}\",");
        sb.Append($"\"taxForm\":\"{Esc(Node(node, "TaxForm"))}\",");
        sb.Append($"\"ssn\":\"{Esc(Node(node, "SSN"))}\",");
        sb.Append($"\"firstMonthFiscalYear\":\"{Esc(Node(node, "FirstMonthFiscalYear"))}\",");
        // The last field has no trailing comma, which the closing brace on the next line relies
        // on.
        sb.Append($"\"firstMonthIncomeTaxYear\":\"{Esc(Node(node, "FirstMonthIncomeTaxYear"))}\"");
        sb.Append("}");

        return sb.ToString();
    }

    // ─── Accounts ────────────────────────────────────────────

    private static string ExportAccounts(RequestProcessor2 rp, string ticket)
    {
        // ActiveStatus All asks for inactive records as well as active ones; the isActive field in
        // the output tells them apart.
        var xmlReq = BuildRequest("AccountQueryRq", "<ActiveStatus>All</ActiveStatus>");
        var xmlResp = rp.ProcessRequest(ticket, xmlReq);
        var doc = new XmlDocument(); doc.LoadXml(xmlResp);
        var nodes = doc.SelectNodes("//AccountRet");
        var sb = new StringBuilder("[");
        bool first = true;
        // The null-forgiving operator assumes SelectNodes returned a list; a response with no
        // AccountRet elements simply yields [].
        foreach (XmlNode n in nodes!)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{");
            sb.Append($"\"listID\":\"{Esc(Node(n, "ListID"))}\",");
            sb.Append($"\"fullName\":\"{Esc(Node(n, "FullName"))}\",");
            sb.Append($"\"name\":\"{Esc(Node(n, "Name"))}\",");
            sb.Append($"\"number\":\"{Esc(Node(n, "AccountNumber"))}\",");
            sb.Append($"\"type\":\"{Esc(Node(n, "AccountType"))}\",");
            sb.Append($"\"description\":\"{Esc(Node(n, "Desc"))}\",");
            sb.Append($"\"parentListID\":\"{Esc(Nested(n, "ParentRef", "ListID"))}\",");
            sb.Append($"\"bankNumber\":\"{Esc(Node(n, "BankNumber"))}\",");
            // Bool and Dec produce bare JSON literals without quotes, e.g. true or 1234.50, while
            // text fields are quoted and passed through Esc.
            sb.Append($"\"isActive\":{Bool(n, "IsActive")},");
            sb.Append($"\"sublevel\":{Dec(n, "Sublevel")},");
            sb.Append($"\"currencyCode\":\"{Esc(Nested(n, "CurrencyRef", "FullName"))}\",");
            // TaxLineInfoRet is read with Node, which returns the InnerText of the element
            // including all of its descendants' text joined into one string.
            sb.Append($"\"taxLineInfo\":\"{Esc(Node(n, "TaxLineInfoRet"))}\",");
            sb.Append($"\"cashFlowClassification\":\"{Esc(Node(n, "CashFlowClassification"))}\",");
            sb.Append($"\"balance\":{Dec(n, "Balance")}");
            sb.Append("}");
        }
        sb.Append("]");
        return sb.ToString();
    }

    // ─── Customers ───────────────────────────────────────────

    private static string ExportCustomers(RequestProcessor2 rp, string ticket)
    {
        // Same request pattern as accounts; each customer becomes a flat object whose address
        // parts come from the BillAddress and ShipAddress children.
        var xmlReq = BuildRequest("CustomerQueryRq", "<ActiveStatus>All</ActiveStatus>");
        var xmlResp = rp.ProcessRequest(ticket, xmlReq);
        var doc = new XmlDocument(); doc.LoadXml(xmlResp);
        var nodes = doc.SelectNodes("//CustomerRet");
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (XmlNode n in nodes!)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{");
            sb.Append($"\"listID\":\"{Esc(Node(n, "ListID"))}\",");
            sb.Append($"\"fullName\":\"{Esc(Node(n, "FullName"))}\",");
            sb.Append($"\"company\":\"{Esc(Node(n, "CompanyName"))}\",");
            sb.Append($"\"firstName\":\"{Esc(Node(n, "FirstName"))}\",");
            sb.Append($"\"lastName\":\"{Esc(Node(n, "LastName"))}\",");
            sb.Append($"\"email\":\"{Esc(Node(n, "Email"))}\",");
            sb.Append($"\"phone\":\"{Esc(Node(n, "Phone"))}\",");
            sb.Append($"\"altPhone\":\"{Esc(Node(n, "AltPhone"))}\",");
            sb.Append($"\"fax\":\"{Esc(Node(n, "Fax"))}\",");
            sb.Append($"\"contact\":\"{Esc(Node(n, "Contact"))}\",");
            // References are exported as ListIDs, the same values the matching list sections write
            // as listID.
            sb.Append($"\"customerTypeListID\":\"{Esc(Nested(n, "CustomerTypeRef", "ListID"))}\",");
            sb.Append($"\"termsListID\":\"{Esc(Nested(n, "TermsRef", "ListID"))}\",");
            sb.Append($"\"salesRepListID\":\"{Esc(Nested(n, "SalesRepRef", "ListID"))}\",");
            sb.Append($"\"salesTaxCodeListID\":\"{Esc(Nested(n, "SalesTaxCodeRef", "ListID"))}\",");
            sb.Append($"\"parentListID\":\"{Esc(Nested(n, "ParentRef", "ListID"))}\",");
            sb.Append($"\"creditLimit\":{Dec(n, "CreditLimit")},");
            sb.Append($"\"billAddr1\":\"{Esc(Nested(n, "BillAddress", "Addr1"))}\",");
            sb.Append($"\"billAddr2\":\"{Esc(Nested(n, "BillAddress", "Addr2"))}\",");
            sb.Append($"\"billCity\":\"{Esc(Nested(n, "BillAddress", "City"))}\",");
            sb.Append($"\"billState\":\"{Esc(Nested(n, "BillAddress", "State"))}\",");
            sb.Append($"\"billZip\":\"{Esc(Nested(n, "BillAddress", "PostalCode"))}\",");
            sb.Append($"\"billCountry\":\"{Esc(Nested(n, "BillAddress", "Country"))}\",");
            sb.Append($"\"shipAddr1\":\"{Esc(Nested(n, "ShipAddress", "Addr1"))}\",");
            sb.Append($"\"shipAddr2\":\"{Esc(Nested(n, "ShipAddress", "Addr2"))}\",");
            sb.Append($"\"shipCity\":\"{Esc(Nested(n, "ShipAddress", "City"))}\",");
            sb.Append($"\"shipState\":\"{Esc(Nested(n, "ShipAddress", "State"))}\",");
            sb.Append($"\"shipZip\":\"{Esc(Nested(n, "ShipAddress", "PostalCode"))}\",");
            sb.Append($"\"shipCountry\":\"{Esc(Nested(n, "ShipAddress", "Country"))}\",");
            sb.Append($"\"middleName\":\"{Esc(Node(n, "MiddleName"))}\",");
            sb.Append($"\"salutation\":\"{Esc(Node(n, "Salutation"))}\",");
            sb.Append($"\"jobTitle\":\"{Esc(Node(n, "JobTitle"))}\",");
            sb.Append($"\"accountNumber\":\"{Esc(Node(n, "AccountNumber"))}\",");
            sb.Append($"\"resaleNumber\":\"{Esc(Node(n, "ResaleNumber"))}\",");
            sb.Append($"\"preferredPaymentMethodListID\":\"{Esc(Nested(n, "PreferredPaymentMethodRef", "ListID"))}\",");
            sb.Append($"\"jobStatus\":\"{Esc(Node(n, "JobStatus"))}\",");
            sb.Append($"\"jobStartDate\":\"{Esc(Node(n, "JobStartDate"))}\",");
            sb.Append($"\"jobEndDate\":\"{Esc(Node(n, "JobEndDate"))}\",");
            sb.Append($"\"jobProjectedEndDate\":\"{Esc(Node(n, "JobProjectedEndDate"))}\",");
            sb.Append($"\"jobDesc\":\"{Esc(Node(n, "JobDesc"))}\",");
            sb.Append($"\"totalBalance\":{Dec(n, "TotalBalance")},");
            sb.Append($"\"billAddr3\":\"{Esc(Nested(n, "BillAddress", "Addr3"))}\",");
            sb.Append($"\"billAddr4\":\"{Esc(Nested(n, "BillAddress", "Addr4"))}\",");
            sb.Append($"\"shipAddr3\":\"{Esc(Nested(n, "ShipAddress", "Addr3"))}\",");
            sb.Append($"\"shipAddr4\":\"{Esc(Nested(n, "ShipAddress", "Addr4"))}\",");
            sb.Append($"\"notes\":\"{Esc(Node(n, "Notes"))}\",");
            sb.Append($"\"balance\":{Dec(n, "Balance")},");
            sb.Append($"\"suffix\":\"{Esc(Node(n, "Suffix"))}\",");
            sb.Append($"\"altContact\":\"{Esc(Node(n, "AltContact"))}\",");
            sb.Append($"\"itemSalesTaxListID\":\"{Esc(Nested(n, "ItemSalesTaxRef", "ListID"))}\",");
            sb.Append($"\"priceLevelListID\":\"{Esc(Nested(n, "PriceLevelRef", "ListID"))}\",");
            sb.Append($"\"jobTypeListID\":\"{Esc(Nested(n, "JobTypeRef", "ListID"))}\",");
            sb.Append($"\"openBalance\":{Dec(n, "OpenBalance")},");
            sb.Append($"\"openBalanceDate\":\"{Esc(Node(n, "OpenBalanceDate"))}\",");
            sb.Append($"\"billAddr5\":\"{Esc(Nested(n, "BillAddress", "Addr5"))}\",");
            sb.Append($"\"shipAddr5\":\"{Esc(Nested(n, "ShipAddress", "Addr5"))}\",");
            sb.Append($"\"isActive\":{Bool(n, "IsActive")}");
            // customFields is always present: an array of name/value pairs built from DataExtRet
            // children, or [] when the record has none.
            sb.Append($",\"customFields\":{ExportDataExt(n)}");
            sb.Append("}");
        }
        sb.Append("]");
        return sb.ToString();
    }

    // ─── Vendors ─────────────────────────────────────────────

    private static string ExportVendors(RequestProcessor2 rp, string ticket)
    {
        var xmlReq = BuildRequest("VendorQueryRq", "<ActiveStatus>All</ActiveStatus>");
        var xmlResp = rp.ProcessRequest(ticket, xmlReq);
        var doc = new XmlDocument(); doc.LoadXml(xmlResp);
        var nodes = doc.SelectNodes("//VendorRet");
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (XmlNode n in nodes!)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{");
            sb.Append($"\"listID\":\"{Esc(Node(n, "ListID"))}\",");
            sb.Append($"\"name\":\"{Esc(Node(n, "Name"))}\",");
            sb.Append($"\"company\":\"{Esc(Node(n, "CompanyName"))}\",");
            sb.Append($"\"email\":\"{Esc(Node(n, "Email"))}\",");
            sb.Append($"\"phone\":\"{Esc(Node(n, "Phone"))}\",");
            sb.Append($"\"fax\":\"{Esc(Node(n, "Fax"))}\",");
            sb.Append($"\"contact\":\"{Esc(Node(n, "Contact"))}\",");
            sb.Append($"\"taxIdentity\":\"{Esc(Node(n, "TaxIdent"))}\",");
            // Bool gives true only for the exact text "true", so a missing eligibility flag
            // exports as false.
            sb.Append($"\"eligibleFor1099\":{Bool(n, "IsVendorEligibleFor1099")},");
            sb.Append($"\"termsListID\":\"{Esc(Nested(n, "TermsRef", "ListID"))}\",");
            sb.Append($"\"vendorTypeListID\":\"{Esc(Nested(n, "VendorTypeRef", "ListID"))}\",");
            sb.Append($"\"creditLimit\":{Dec(n, "CreditLimit")},");
            sb.Append($"\"addr1\":\"{Esc(Nested(n, "VendorAddress", "Addr1"))}\",");
            sb.Append($"\"addr2\":\"{Esc(Nested(n, "VendorAddress", "Addr2"))}\",");
            sb.Append($"\"city\":\"{Esc(Nested(n, "VendorAddress", "City"))}\",");
            sb.Append($"\"state\":\"{Esc(Nested(n, "VendorAddress", "State"))}\",");
            sb.Append($"\"zip\":\"{Esc(Nested(n, "VendorAddress", "PostalCode"))}\",");
            sb.Append($"\"country\":\"{Esc(Nested(n, "VendorAddress", "Country"))}\",");
            sb.Append($"\"firstName\":\"{Esc(Node(n, "FirstName"))}\",");
            sb.Append($"\"lastName\":\"{Esc(Node(n, "LastName"))}\",");
            sb.Append($"\"altPhone\":\"{Esc(Node(n, "AltPhone"))}\",");
            sb.Append($"\"nameOnCheck\":\"{Esc(Node(n, "NameOnCheck"))}\",");
            sb.Append($"\"accountNumber\":\"{Esc(Node(n, "AccountNumber"))}\",");
            sb.Append($"\"addr3\":\"{Esc(Nested(n, "VendorAddress", "Addr3"))}\",");
            sb.Append($"\"addr4\":\"{Esc(Nested(n, "VendorAddress", "Addr4"))}\",");
            sb.Append($"\"notes\":\"{Esc(Node(n, "Notes"))}\",");
            sb.Append($"\"balance\":{Dec(n, "Balance")},");
            sb.Append($"\"suffix\":\"{Esc(Node(n, "Suffix"))}\",");
            sb.Append($"\"altContact\":\"{Esc(Node(n, "AltContact"))}\",");
            sb.Append($"\"shipAddr1\":\"{Esc(Nested(n, "ShipAddress", "Addr1"))}\",");
            sb.Append($"\"shipAddr2\":\"{Esc(Nested(n, "ShipAddress", "Addr2"))}\",");
            sb.Append($"\"shipCity\":\"{Esc(Nested(n, "ShipAddress", "City"))}\",");
            sb.Append($"\"shipState\":\"{Esc(Nested(n, "ShipAddress", "State"))}\",");
            sb.Append($"\"shipZip\":\"{Esc(Nested(n, "ShipAddress", "PostalCode"))}\",");
            sb.Append($"\"shipCountry\":\"{Esc(Nested(n, "ShipAddress", "Country"))}\",");
            sb.Append($"\"billingRateListID\":\"{Esc(Nested(n, "BillingRateRef", "ListID"))}\",");
            sb.Append($"\"addr5\":\"{Esc(Nested(n, "VendorAddress", "Addr5"))}\",");
            sb.Append($"\"isActive\":{Bool(n, "IsActive")}");
            sb.Append($",\"customFields\":{ExportDataExt(n)}");
            sb.Append("}");
        }
        sb.Append("]");
        return sb.ToString();
    }

    // ─── Employees ───────────────────────────────────────────

    private static string ExportEmployees(RequestProcessor2 rp, string ticket)
    {
        // Same request pattern as the other lists, but each employee object can grow extra payroll
        // keys below.
        var xmlReq = BuildRequest("EmployeeQueryRq", "<ActiveStatus>All</ActiveStatus>");
        var xmlResp = rp.ProcessRequest(ticket, xmlReq);
        var doc = new XmlDocument(); doc.LoadXml(xmlResp);
        var nodes = doc.SelectNodes("//EmployeeRet");
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (XmlNode n in nodes!)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{");
            sb.Append($"\"listID\":\"{Esc(Node(n, "ListID"))}\",");
            sb.Append($"\"name\":\"{Esc(Node(n, "Name"))}\",");
            sb.Append($"\"firstName\":\"{Esc(Node(n, "FirstName"))}\",");
            sb.Append($"\"lastName\":\"{Esc(Node(n, "LastName"))}\",");
            sb.Append($"\"email\":\"{Esc(Node(n, "Email"))}\",");
            sb.Append($"\"phone\":\"{Esc(Node(n, "Phone"))}\",");
            sb.Append($"\"middleName\":\"{Esc(Node(n, "MiddleName"))}\",");
            sb.Append($"\"ssn\":\"{Esc(Node(n, "SSN"))}\",");
            sb.Append($"\"gender\":\"{Esc(Node(n, "Gender"))}\",");
            sb.Append($"\"birthDate\":\"{Esc(Node(n, "BirthDate"))}\",");
            sb.Append($"\"employeeType\":\"{Esc(Node(n, "EmployeeType"))}\",");
            sb.Append($"\"mobile\":\"{Esc(Node(n, "Mobile"))}\",");
            sb.Append($"\"fax\":\"{Esc(Node(n, "Fax"))}\",");
            sb.Append($"\"addr1\":\"{Esc(Nested(n, "EmployeeAddress", "Addr1"))}\",");
            sb.Append($"\"addr2\":\"{Esc(Nested(n, "EmployeeAddress", "Addr2"))}\",");
            sb.Append($"\"city\":\"{Esc(Nested(n, "EmployeeAddress", "City"))}\",");
            sb.Append($"\"state\":\"{Esc(Nested(n, "EmployeeAddress", "State"))}\",");
            sb.Append($"\"zip\":\"{Esc(Nested(n, "EmployeeAddress", "PostalCode"))}\",");
            sb.Append($"\"notes\":\"{Esc(Node(n, "Notes"))}\",");
            sb.Append($"\"hiredDate\":\"{Esc(Node(n, "HiredDate"))}\",");
            sb.Append($"\"releasedDate\":\"{Esc(Node(n, "ReleasedDate"))}\",");
            sb.Append($"\"pager\":\"{Esc(Node(n, "Pager"))}\",");
            sb.Append($"\"accountNumber\":\"{Esc(Node(n, "AccountNumber"))}\",");
            sb.Append($"\"isActive\":{Bool(n, "IsActive")}");

            // Payroll info
            var pay = n.SelectSingleNode("EmployeePayrollInfo");
            // Payroll keys are added only when EmployeePayrollInfo exists, so employee objects
            // differ in shape: payPeriod, payrollClassListID, earnings and the hour balances must
            // be treated as optional.
            if (pay != null)
            {
                sb.Append($",\"payPeriod\":\"{Esc(Node(pay, "PayPeriod"))}\"");
                sb.Append($",\"payrollClassListID\":\"{Esc(Nested(pay, "ClassRef", "ListID"))}\"");
                // Rates
                var rates = pay.SelectNodes("Earnings");
                // earnings is omitted entirely, not written as [], when there are no Earnings
                // elements.
                if (rates != null && rates.Count > 0)
                {
                    sb.Append(",\"earnings\":[");
                    bool rfirst = true;
                    foreach (XmlNode r in rates)
                    {
                        if (!rfirst) sb.Append(",");
                        rfirst = false;
                        // Each Earnings element becomes an object such as
                        // {"payrollItem":"Hourly","rate":25.00}; the doubled braces in the
                        // interpolated string produce literal braces.
                        sb.Append($"{{\"payrollItem\":\"{Esc(Nested(r, "PayrollItemWageRef", "FullName"))}\",\"rate\":{Dec(r, "Rate")}}}");
                    }
                    sb.Append("]");
                }
                // Sick/Vacation
                var sick = pay.SelectSingleNode("SickHours");
                // Each hour balance appears only when its container element exists; its value is
                // read from the HoursAvailable child.
                if (sick != null)
                    sb.Append($",\"sickHoursAvailable\":{Dec(sick, "HoursAvailable")}");
                var vac = pay.SelectSingleNode("VacationHours");
                if (vac != null)
                    sb.Append($",\"vacationHoursAvailable\":{Dec(vac, "HoursAvailable")}");
            }

            // Custom fields are read from the employee record itself, not from the payroll block.
            sb.Append($",\"customFields\":{ExportDataExt(n)}");
            sb.Append("}");
        }
        sb.Append("]");
        return sb.ToString();
    }

    // ─── Items ───────────────────────────────────────────────

    private static string ExportItems(RequestProcessor2 rp, string ticket)
    {
        // All seven item kinds go into one array through a shared first flag, in the order of the
        // calls below. Each object's type field records which query it came from, e.g. "Inventory"
        // for ItemInventoryRet records.
        var sb = new StringBuilder("[");
        bool first = true;

        ExportItemType(rp, ticket, "ItemServiceQueryRq", "ItemServiceRet", "Service", sb, ref first);
        ExportItemType(rp, ticket, "ItemNonInventoryQueryRq", "ItemNonInventoryRet", "NonInventory", sb, ref first);
        ExportItemType(rp, ticket, "ItemInventoryQueryRq", "ItemInventoryRet", "Inventory", sb, ref first);
        ExportItemType(rp, ticket, "ItemInventoryAssemblyQueryRq", "ItemInventoryAssemblyRet", "InventoryAssembly", sb, ref first);
        ExportItemType(rp, ticket, "ItemOtherChargeQueryRq", "ItemOtherChargeRet", "OtherCharge", sb, ref first);
        ExportItemType(rp, ticket, "ItemSalesTaxQueryRq", "ItemSalesTaxRet", "SalesTax", sb, ref first);
        ExportItemType(rp, ticket, "ItemSalesTaxGroupQueryRq", "ItemSalesTaxGroupRet", "SalesTaxGroup", sb, ref first);

        sb.Append("]");
        return sb.ToString();
    }

    /// <summary>
    /// Appends this kind's items directly to the caller's builder and first flag. Any exception is
    /// swallowed so the remaining kinds still run, and Append reports the whole items section as
    /// done.
    /// </summary>
    private static void ExportItemType(RequestProcessor2 rp, string ticket,
        string queryRq, string retNode, string itemType, StringBuilder sb, ref bool first)
    {
        try
        {
            var xmlReq = BuildRequest(queryRq, "<ActiveStatus>All</ActiveStatus>");
            var xmlResp = rp.ProcessRequest(ticket, xmlReq);
            var doc = new XmlDocument(); doc.LoadXml(xmlResp);

            foreach (XmlNode n in doc.SelectNodes("//" + retNode)!)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{");
                sb.Append($"\"listID\":\"{Esc(Node(n, "ListID"))}\",");
                sb.Append($"\"fullName\":\"{Esc(Node(n, "FullName"))}\",");
                sb.Append($"\"name\":\"{Esc(Node(n, "Name"))}\",");
                sb.Append($"\"type\":\"{itemType}\",");
                // Description might be nested under SalesOrPurchase schemas
                var desc = Node(n, "SalesDesc");
                if (string.IsNullOrEmpty(desc)) desc = Node(n, "Desc");
                if (string.IsNullOrEmpty(desc)) desc = Node(n, "ItemDesc");
                if (string.IsNullOrEmpty(desc)) desc = Node(n, "SalesOrPurchase/Desc");
                if (string.IsNullOrEmpty(desc)) desc = Node(n, "SalesAndPurchase/SalesDesc");
                sb.Append($"\"description\":\"{Esc(desc)}\",");
                // Price/Cost might be under SalesOrPurchase or SalesAndPurchase
                sb.Append($"\"price\":{Dec(n, "SalesOrPurchase/Price", "SalesAndPurchase/SalesPrice", "SalesPrice", "Price")},");
                sb.Append($"\"cost\":{Dec(n, "SalesOrPurchase/Cost", "SalesAndPurchase/PurchaseCost", "PurchaseCost", "Cost")},");
                // The income account is the first non-empty ListID from IncomeAccountRef, then
                // SalesAndPurchase/IncomeAccountRef, then SalesOrPurchase/AccountRef, followed by
                // explicit lookups of the same nested elements.
                var incomeAccountId = Nested(n, "IncomeAccountRef", "ListID");
                if (string.IsNullOrEmpty(incomeAccountId)) incomeAccountId = Nested(n, "SalesAndPurchase/IncomeAccountRef", "ListID");
                if (string.IsNullOrEmpty(incomeAccountId)) incomeAccountId = Nested(n, "SalesOrPurchase/AccountRef", "ListID");
                if (string.IsNullOrEmpty(incomeAccountId)) {
                    var salesOrPurchase = n.SelectSingleNode("SalesOrPurchase");
                    if (salesOrPurchase != null) incomeAccountId = Nested(salesOrPurchase, "AccountRef", "ListID");
                }
                if (string.IsNullOrEmpty(incomeAccountId)) {
                    var salesAndPurchase = n.SelectSingleNode("SalesAndPurchase");
                    if (salesAndPurchase != null) incomeAccountId = Nested(salesAndPurchase, "IncomeAccountRef", "ListID");
                }
                // The expense account is tried from ExpenseAccountRef, then SalesAndPurchase, then
                // SalesOrPurchase/AccountRef; an item that has only SalesOrPurchase/AccountRef
                // therefore reports the same ListID as both income and expense account.
                var expenseAccountId = Nested(n, "ExpenseAccountRef", "ListID");
                if (string.IsNullOrEmpty(expenseAccountId)) {
                    var salesAndPurchase = n.SelectSingleNode("SalesAndPurchase");
                    if (salesAndPurchase != null) expenseAccountId = Nested(salesAndPurchase, "ExpenseAccountRef", "ListID");
                }
                if (string.IsNullOrEmpty(expenseAccountId)) {
                    var salesOrPurchase = n.SelectSingleNode("SalesOrPurchase");
                    if (salesOrPurchase != null) expenseAccountId = Nested(salesOrPurchase, "AccountRef", "ListID");
                }
                sb.Append($"\"incomeAccountListID\":\"{Esc(incomeAccountId)}\",");
                sb.Append($"\"expenseAccountListID\":\"{Esc(expenseAccountId)}\",");
                sb.Append($"\"assetAccountListID\":\"{Esc(Nested(n, "AssetAccountRef", "ListID"))}\",");
                // Fields absent from a record come out as 0.00 or "" rather than being omitted, so
                // every item object has the same keys.
                sb.Append($"\"taxRate\":{Dec(n, "TaxRate")},");
                sb.Append($"\"parentListID\":\"{Esc(Nested(n, "ParentRef", "ListID"))}\",");
                sb.Append($"\"quantityOnHand\":{Dec(n, "QuantityOnHand")},");
                sb.Append($"\"quantityOnOrder\":{Dec(n, "QuantityOnOrder")},");
                sb.Append($"\"reorderPoint\":{Dec(n, "ReorderPoint")},");
                sb.Append($"\"averageCost\":{Dec(n, "AverageCost")},");
                sb.Append($"\"salesTaxCodeListID\":\"{Esc(Nested(n, "SalesTaxCodeRef", "ListID"))}\",");
                sb.Append($"\"barCode\":\"{Esc(Node(n, "BarCode"))}\",");
                sb.Append($"\"manufacturerPartNumber\":\"{Esc(Node(n, "ManufacturerPartNumber"))}\",");
                sb.Append($"\"quantityOnSalesOrder\":{Dec(n, "QuantityOnSalesOrder")},");
                sb.Append($"\"unitOfMeasure\":\"{Esc(Nested(n, "UnitOfMeasureSetRef", "FullName"))}\",");
                sb.Append($"\"sublevel\":{Dec(n, "Sublevel")},");
                sb.Append($"\"isActive\":{Bool(n, "IsActive")}");
                sb.Append($",\"customFields\":{ExportDataExt(n)}");
                sb.Append("}");
            }
        }
        catch { }
    }

    // ─── Simple lists (Class, Terms, PaymentMethod, ShipMethod, etc.) ───

    private static string ExportSimpleList(RequestProcessor2 rp, string ticket,
        string queryRq, string retNode)
    {
        // One exporter for the lists that share ListID, FullName, Name and IsActive; the request
        // element and the record element to select are passed in.
        var xmlReq = BuildRequest(queryRq, "<ActiveStatus>All</ActiveStatus>");
        var xmlResp = rp.ProcessRequest(ticket, xmlReq);
        var doc = new XmlDocument(); doc.LoadXml(xmlResp);
        var nodes = doc.SelectNodes("//" + retNode);
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (XmlNode n in nodes!)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{");
            sb.Append($"\"listID\":\"{Esc(Node(n, "ListID"))}\",");
            sb.Append($"\"fullName\":\"{Esc(Node(n, "FullName"))}\",");
            sb.Append($"\"name\":\"{Esc(Node(n, "Name"))}\",");
            // Terms has extra fields
            if (retNode == "TermsRet")
            {
                // Only the terms list adds these two fields, each ending in a comma because
                // isActive always follows. daysUntilDue uses StdDueDays, or DiscountDays when
                // StdDueDays is missing or does not parse.
                sb.Append($"\"daysUntilDue\":{Dec(n, "StdDueDays", "DiscountDays")},");
                sb.Append($"\"discountPercent\":{Dec(n, "DiscountPct")},");
            }
            sb.Append($"\"isActive\":{Bool(n, "IsActive")}");
            sb.Append("}");
        }
        sb.Append("]");
        return sb.ToString();
    }

    // SalesTaxCode (different schema)
    private static string ExportSalesTaxCodes(RequestProcessor2 rp, string ticket)
    {
        // Sales tax codes are exported with name, description and isTaxable and no fullName.
        var xmlReq = BuildRequest("SalesTaxCodeQueryRq", "<ActiveStatus>All</ActiveStatus>");
        var xmlResp = rp.ProcessRequest(ticket, xmlReq);
        var doc = new XmlDocument(); doc.LoadXml(xmlResp);
        var nodes = doc.SelectNodes("//SalesTaxCodeRet");
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (XmlNode n in nodes!)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{");
            sb.Append($"\"listID\":\"{Esc(Node(n, "ListID"))}\",");
            sb.Append($"\"name\":\"{Esc(Node(n, "Name"))}\",");
            sb.Append($"\"description\":\"{Esc(Node(n, "Desc"))}\",");
            sb.Append($"\"isTaxable\":{Bool(n, "IsTaxable")},");
            sb.Append($"\"isActive\":{Bool(n, "IsActive")}");
            sb.Append("}");
        }
        sb.Append("]");
        return sb.ToString();
    }

    // ─── Time Tracking ───────────────────────────────────────

    private static string ExportTimeTracking(RequestProcessor2 rp, string ticket)
    {
        // Sent with an empty body, so no filters or options are added. Duration is exported as the
        // raw text of the element, not converted to a number.
        var xmlReq = BuildRequest("TimeTrackingQueryRq", "");
        var xmlResp = rp.ProcessRequest(ticket, xmlReq);
        var doc = new XmlDocument(); doc.LoadXml(xmlResp);
        var nodes = doc.SelectNodes("//TimeTrackingRet");
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (XmlNode n in nodes!)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{");
            sb.Append($"\"txnID\":\"{Esc(Node(n, "TxnID"))}\",");
            sb.Append($"\"txnDate\":\"{Esc(Node(n, "TxnDate"))}\",");
            sb.Append($"\"entityListID\":\"{Esc(Nested(n, "EntityRef", "ListID"))}\",");
            sb.Append($"\"entityName\":\"{Esc(Nested(n, "EntityRef", "FullName"))}\",");
            sb.Append($"\"customerListID\":\"{Esc(Nested(n, "CustomerRef", "ListID"))}\",");
            sb.Append($"\"customerName\":\"{Esc(Nested(n, "CustomerRef", "FullName"))}\",");
            sb.Append($"\"itemListID\":\"{Esc(Nested(n, "ItemServiceRef", "ListID"))}\",");
            sb.Append($"\"itemName\":\"{Esc(Nested(n, "ItemServiceRef", "FullName"))}\",");
            sb.Append($"\"classListID\":\"{Esc(Nested(n, "ClassRef", "ListID"))}\",");
            sb.Append($"\"duration\":\"{Esc(Node(n, "Duration"))}\",");
            sb.Append($"\"rate\":{Dec(n, "Rate")},");
            sb.Append($"\"notes\":\"{Esc(Node(n, "Notes"))}\",");
            sb.Append($"\"billableStatus\":\"{Esc(Node(n, "BillableStatus"))}\"");
            sb.Append("}");
        }
        sb.Append("]");
        return sb.ToString();
    }

    // ─── TRANSACTIONS (generic) ───────────────────────────────

    private static string ExportTxnGeneric(RequestProcessor2 rp, string ticket,
        string xmlReq, string retNodeName, string txnType,
        Dictionary<string, string>? clearedMap = null)
    {
        // Turns every record of one transaction type into a JSON object with the same fixed set of
        // keys for all types, so fields a type lacks come out as "", 0.00 or false. The request
        // was prepared by AppendTxn, and clearedMap is the optional TxnID-to-status lookup from
        // its pre-pass.
        var sb = new StringBuilder("[");
        bool first = true;

        var xmlResp = rp.ProcessRequest(ticket, xmlReq);
        var doc = new XmlDocument(); doc.LoadXml(xmlResp);
        var nodes = doc.SelectNodes("//" + retNodeName);

        foreach (XmlNode t in nodes!)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{");

            // Common fields
            var txnId = Esc(Node(t, "TxnID"));
            sb.Append($"\"txnID\":\"{txnId}\",");
            sb.Append($"\"txnType\":\"{txnType}\",");
            sb.Append($"\"txnDate\":\"{Esc(Node(t, "TxnDate"))}\",");
            sb.Append($"\"number\":\"{Esc(Node(t, "RefNumber"))}\",");
            sb.Append($"\"memo\":\"{Esc(Node(t, "Memo"))}\",");
            // amount tries Amount, then TotalAmount, then AppliedAmount; a record whose only total
            // is TotalAmount 99.5 exports 99.50.
            sb.Append($"\"amount\":{Dec(t, "Amount", "TotalAmount", "AppliedAmount")},");

            // Entity refs
            string entityId = "", entityName = "";
            // ListID and FullName are filled independently by the first ref in this order that has
            // each, so a record with both PayeeEntityRef and VendorRef takes the payee.
            foreach (var entityRef in new[] { "PayeeEntityRef", "EntityRef", "CustomerRef", "VendorRef" })
            {
                if (string.IsNullOrEmpty(entityId)) entityId = Nested(t, entityRef, "ListID");
                if (string.IsNullOrEmpty(entityName)) entityName = Nested(t, entityRef, "FullName");
            }
            sb.Append($"\"entityListID\":\"{Esc(entityId)}\",");
            sb.Append($"\"entityName\":\"{Esc(entityName)}\",");

            // Account
            string acctId = "";
            // The first non-empty ListID among these six refs becomes accountListID;
            // DepositToAccountRef is also written on its own key further down.
            foreach (var acctRef in new[] { "AccountRef", "BankAccountRef", "DepositToAccountRef", "APAccountRef", "ARAccountRef", "CreditCardAccountRef" })
                if (string.IsNullOrEmpty(acctId)) acctId = Nested(t, acctRef, "ListID");
            sb.Append($"\"accountListID\":\"{Esc(acctId)}\",");
            sb.Append($"\"fromAccountListID\":\"{Esc(Nested(t, "TransferFromAccountRef", "ListID"))}\",");
            sb.Append($"\"toAccountListID\":\"{Esc(Nested(t, "TransferToAccountRef", "ListID"))}\",");
            // transferAmount reads only Amount, so any record with an Amount element repeats that
            // value here.
            sb.Append($"\"transferAmount\":{Dec(t, "Amount")},");

            sb.Append($"\"dueDate\":\"{Esc(Node(t, "DueDate"))}\",");

            // Cleared status: check the element first, then fall back to the map
            var cs = Node(t, "ClearedStatus");
            // A ClearedStatus element on the record takes precedence; the pre-pass map is
            // consulted only when the element is missing or empty and a map exists.
            if (string.IsNullOrEmpty(cs) && clearedMap != null && clearedMap.ContainsKey(txnId))
                cs = clearedMap[txnId];
            sb.Append($"\"clearedStatus\":\"{Esc(cs)}\",");
            sb.Append($"\"termsListID\":\"{Esc(Nested(t, "TermsRef", "ListID"))}\",");
            sb.Append($"\"termsName\":\"{Esc(Nested(t, "TermsRef", "FullName"))}\",");
            sb.Append($"\"salesRepListID\":\"{Esc(Nested(t, "SalesRepRef", "ListID"))}\",");
            sb.Append($"\"classListID\":\"{Esc(Nested(t, "ClassRef", "ListID"))}\",");

            // PO/Shipping
            sb.Append($"\"poNumber\":\"{Esc(Node(t, "PONumber"))}\",");
            sb.Append($"\"shipDate\":\"{Esc(Node(t, "ShipDate"))}\",");
            sb.Append($"\"shipMethodName\":\"{Esc(Nested(t, "ShipMethodRef", "FullName"))}\",");
            sb.Append($"\"fob\":\"{Esc(Node(t, "FOB"))}\",");
            // These flags are true only when the element text is exactly "true"; a missing flag
            // exports false.
            sb.Append($"\"isPending\":{Bool(t, "IsPending")},");
            sb.Append($"\"isToBePrinted\":{Bool(t, "IsToBePrinted")},");
            sb.Append($"\"isToBeEmailed\":{Bool(t, "IsToBeEmailed")},");
            sb.Append($"\"subtotal\":{Dec(t, "Subtotal")},");
            sb.Append($"\"salesTaxTotal\":{Dec(t, "SalesTaxTotal")},");
            sb.Append($"\"balanceRemaining\":{Dec(t, "BalanceRemaining")},");

            // Messages & templates
            sb.Append($"\"customerMsgName\":\"{Esc(Nested(t, "CustomerMsgRef", "FullName"))}\",");
            sb.Append($"\"templateName\":\"{Esc(Nested(t, "TemplateRef", "FullName"))}\",");
            sb.Append($"\"paymentMethodName\":\"{Esc(Nested(t, "PaymentMethodRef", "FullName"))}\",");
            sb.Append($"\"depositToAccountListID\":\"{Esc(Nested(t, "DepositToAccountRef", "ListID"))}\",");

            // Bill address (QBXML uses Addr1..Addr5)
            sb.Append($"\"billAddr1\":\"{Esc(Nested(t, "BillAddress", "Addr1"))}\",");
            sb.Append($"\"billAddr2\":\"{Esc(Nested(t, "BillAddress", "Addr2"))}\",");
            sb.Append($"\"billAddr3\":\"{Esc(Nested(t, "BillAddress", "Addr3"))}\",");
            sb.Append($"\"billAddr4\":\"{Esc(Nested(t, "BillAddress", "Addr4"))}\",");
            sb.Append($"\"billCity\":\"{Esc(Nested(t, "BillAddress", "City"))}\",");
            sb.Append($"\"billState\":\"{Esc(Nested(t, "BillAddress", "State"))}\",");
            sb.Append($"\"billZip\":\"{Esc(Nested(t, "BillAddress", "PostalCode"))}\",");
            sb.Append($"\"shipAddr1\":\"{Esc(Nested(t, "ShipAddress", "Addr1"))}\",");
            sb.Append($"\"shipAddr2\":\"{Esc(Nested(t, "ShipAddress", "Addr2"))}\",");
            sb.Append($"\"shipAddr3\":\"{Esc(Nested(t, "ShipAddress", "Addr3"))}\",");
            sb.Append($"\"shipAddr4\":\"{Esc(Nested(t, "ShipAddress", "Addr4"))}\",");
            sb.Append($"\"shipCity\":\"{Esc(Nested(t, "ShipAddress", "City"))}\",");
            sb.Append($"\"shipState\":\"{Esc(Nested(t, "ShipAddress", "State"))}\",");
            sb.Append($"\"shipZip\":\"{Esc(Nested(t, "ShipAddress", "PostalCode"))}\",");

            // Pay status
            sb.Append($"\"isPaid\":{Bool(t, "IsPaid")},");
            sb.Append($"\"isManuallyClosed\":{Bool(t, "IsManuallyClosed")},");

            // Line items
            sb.Append("\"lines\":");
            // Line items are written straight into sb by ExportLineItems, as an array that may be
            // empty.
            ExportLineItems(t, txnType, sb);

            // Applied-to-transaction links (for ReceivePayment, BillPayment)
            sb.Append(",\"appliedTo\":[");
            bool appFirst = true;
            // appliedTo is written on every transaction, filled from AppliedToTxnRet children and
            // left as [] otherwise.
            var appNodes = t.SelectNodes("AppliedToTxnRet");
            if (appNodes != null)
                foreach (XmlNode a in appNodes)
                {
                    if (!appFirst) sb.Append(",");
                    appFirst = false;
                    sb.Append("{");
                    sb.Append($"\"txnID\":\"{Esc(Node(a, "TxnID"))}\",");
                    sb.Append($"\"txnType\":\"{Esc(Node(a, "TxnType"))}\",");
                    sb.Append($"\"refNumber\":\"{Esc(Node(a, "RefNumber"))}\",");
                    sb.Append($"\"amount\":{Dec(a, "Amount")},");
                    sb.Append($"\"balanceRemaining\":{Dec(a, "BalanceRemaining")}");
                    sb.Append("}");
                }
            sb.Append("]");

            // Linked transactions
            sb.Append(",\"linkedTxns\":[");
            bool lkFirst = true;
            // linkedTxns is likewise written on every transaction, filled from LinkedTxn children.
            var lkNodes = t.SelectNodes("LinkedTxn");
            if (lkNodes != null)
                foreach (XmlNode lk in lkNodes)
                {
                    if (!lkFirst) sb.Append(",");
                    lkFirst = false;
                    sb.Append("{");
                    sb.Append($"\"txnID\":\"{Esc(Node(lk, "TxnID"))}\",");
                    sb.Append($"\"txnType\":\"{Esc(Node(lk, "TxnType"))}\",");
                    sb.Append($"\"txnDate\":\"{Esc(Node(lk, "TxnDate"))}\",");
                    sb.Append($"\"refNumber\":\"{Esc(Node(lk, "RefNumber"))}\",");
                    sb.Append($"\"linkType\":\"{Esc(Node(lk, "LinkType"))}\",");
                    sb.Append($"\"amount\":{Dec(lk, "Amount")}");
                    sb.Append("}");
                }
            sb.Append("]");

            // Exchange rate (multicurrency)
            var exRate = t.SelectSingleNode("ExchangeRate");
            // The rate is written with up to six decimals and no forced zeros, so 1.2345 stays
            // 1.2345 and 1 becomes 1; when ExchangeRate is absent or does not parse, 1.0 is
            // written.
            if (exRate != null && decimal.TryParse(exRate.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate))
                sb.Append($",\"exchangeRate\":{rate.ToString("0.######", CultureInfo.InvariantCulture)}");
            else
                sb.Append(",\"exchangeRate\":1.0");

            // Cash back (deposits)
            var cashBack = t.SelectSingleNode("CashBackInfoRet");
            // The three cash-back keys appear only when a CashBackInfoRet element exists, so they
            // are optional on each object.
            if (cashBack != null)
            {
                sb.Append($",\"cashBackAccountListID\":\"{Esc(Nested(cashBack, "AccountRef", "ListID"))}\"");
                sb.Append($",\"cashBackMemo\":\"{Esc(Node(cashBack, "Memo"))}\"");
                sb.Append($",\"cashBackAmount\":{Dec(cashBack, "Amount")}");
            }

            sb.Append($",\"customFields\":{ExportDataExt(t)}");
            sb.Append("}");
        }

        sb.Append("]");
        return sb.ToString();
    }

    // ─── LINE ITEMS ──────────────────────────────────────────

    private static void ExportLineItems(XmlNode txn, string txnType, StringBuilder sb)
    {
        // Collects the line elements named for this txnType into one array, visiting names in
        // listed order, so all lines of the first name come before those of the next. Every line
        // gets the same keys whatever its element name.
        sb.Append("[");
        bool lFirst = true;

        // The switch picks which child element names hold lines. Types not listed, such as
        // Invoice, fall to the broad default list, where only names actually present on the record
        // add lines.
        var lineNodes = txnType switch
        {
            "Check" or "CreditCardCharge" or "CreditCardCredit" => new[] { "ExpenseLineRet", "ItemLineRet" },
            "Bill" or "VendorCredit" or "ItemReceipt" => new[] { "ExpenseLineRet", "ItemLineRet" },
            "JournalEntry" => new[] { "JournalDebitLineRet", "JournalCreditLineRet" },
            "Deposit" => new[] { "DepositLineRet" },
            _ => new[] { "InvoiceLineRet", "SalesReceiptLineRet", "CreditMemoLineRet",
                          "EstimateLineRet", "SalesOrderLineRet", "PurchaseOrderLineRet",
                          "ChargeLineRet", "LineRet", "ExpenseLineRet", "ItemLineRet" }
        };

        foreach (var nodeName in lineNodes)
        {
            var lines = txn.SelectNodes(nodeName);
            if (lines == null) continue;
            foreach (XmlNode line in lines)
            {
                if (!lFirst) sb.Append(",");
                lFirst = false;
                sb.Append("{");
                sb.Append($"\"txnLineID\":\"{Esc(Node(line, "TxnLineID"))}\",");
                sb.Append($"\"accountListID\":\"{Esc(Nested(line, "AccountRef", "ListID"))}\",");
                sb.Append($"\"accountName\":\"{Esc(Nested(line, "AccountRef", "FullName"))}\",");
                sb.Append($"\"itemListID\":\"{Esc(Nested(line, "ItemRef", "ListID"))}\",");
                sb.Append($"\"itemName\":\"{Esc(Nested(line, "ItemRef", "FullName"))}\",");
                sb.Append($"\"amount\":{Dec(line, "Amount")},");
                sb.Append($"\"quantity\":{Dec(line, "Quantity")},");
                sb.Append($"\"rate\":{Dec(line, "Rate")},");
                // Description: try Desc, then Memo (JournalEntry uses Memo)
                var lineDesc = Node(line, "Desc");
                if (string.IsNullOrEmpty(lineDesc)) lineDesc = Node(line, "Memo");
                sb.Append($"\"description\":\"{Esc(lineDesc)}\",");
                sb.Append($"\"customerListID\":\"{Esc(Nested(line, "CustomerRef", "ListID"))}\",");
                sb.Append($"\"customerName\":\"{Esc(Nested(line, "CustomerRef", "FullName"))}\",");
                sb.Append($"\"classListID\":\"{Esc(Nested(line, "ClassRef", "ListID"))}\",");
                sb.Append($"\"billableStatus\":\"{Esc(Node(line, "BillableStatus"))}\",");
                // JournalEntry line type: determine debit/credit from node name (JournalDebitLineRet vs JournalCreditLineRet)
                bool isDebit = nodeName.Contains("Debit");
                bool isCredit = nodeName.Contains("Credit");
                sb.Append($"\"isDebit\":{(isDebit ? "true" : "false")},");
                sb.Append($"\"isCredit\":{(isCredit ? "true" : "false")}");
                sb.Append("}");
            }
        }

        sb.Append("]");
    }

    // ─── To-dos ──────────────────────────────────────────────

    private static string ExportToDos(RequestProcessor2 rp, string ticket)
    {
        // The whole query is wrapped in its own catch that returns [], so a failure here prints
        // nothing to stderr and Append still prints done.
        try
        {
            var xmlReq = BuildRequest("ToDoQueryRq", "");
            var xmlResp = rp.ProcessRequest(ticket, xmlReq);
            var doc = new XmlDocument(); doc.LoadXml(xmlResp);
            var nodes = doc.SelectNodes("//ToDoRet");
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (XmlNode n in nodes!)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{");
                sb.Append($"\"listID\":\"{Esc(Node(n, "ListID"))}\",");
                sb.Append($"\"notes\":\"{Esc(Node(n, "Notes"))}\",");
                sb.Append($"\"isActive\":{Bool(n, "IsActive")},");
                sb.Append($"\"isDone\":{Bool(n, "IsDone")},");
                sb.Append($"\"reminderDate\":\"{Esc(Node(n, "ReminderDate"))}\",");
                sb.Append($"\"reminderTime\":\"{Esc(Node(n, "ReminderTime"))}\"");
                sb.Append("}");
            }
            sb.Append("]");
            return sb.ToString();
        }
        catch { return "[]"; }
    }

    // ─── Helpers ─────────────────────────────────────────────

    private static string BuildRequest(string requestType, string body)
    {
        // Wraps body in a single request element inside QBXMLMsgsRq. The type and body are
        // inserted as given with no escaping, so callers must pass well-formed XML fragments. Each
        // document built here holds exactly one request, under onError="continueOnError".
        return $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<?qbxml version=\"{QBXMLVersion}\"?>\n<QBXML>\n  <QBXMLMsgsRq onError=\"continueOnError\">\n    <{requestType}>\n      {body}\n    </{requestType}>\n  </QBXMLMsgsRq>\n</QBXML>";
    }

    /// <summary>Export cleared statuses of bank-account transactions via a CustomDetailReport query.</summary>
    private static string ExportClearedStatuses(RequestProcessor2 rp, string ticket)
    {
        // Runs a custom transaction detail report filtered to bank accounts and takes a
        // TxnID/status pair from each data row, returning [{"txnID":...,"status":...}]. Errors
        // anywhere are logged and the method still returns a closed array that keeps any pairs
        // already written.
        var sb = new StringBuilder("[");
        bool first = true;

        try
        {
            // Custom detail report query
            string? xmlResp = null;

            // Try request variants for CustomDetailReportQueryRq
            foreach (var (rq, body) in new[]
            {
                ("CustomDetailReportQueryRq",
                 "<CustomDetailReportType>CustomTxnDetail</CustomDetailReportType>" +
                 "<ReportDateMacro>All</ReportDateMacro>" +
                 "<ReportAccountFilter><AccountTypeFilter>Bank</AccountTypeFilter></ReportAccountFilter>" +
                 "<SummarizeRowsBy>Account</SummarizeRowsBy>" +
                 "<IncludeColumn>TxnID</IncludeColumn>" +
                 "<IncludeColumn>ClearedStatus</IncludeColumn>" +
                 "<IncludeColumn>Amount</IncludeColumn>" +
                 "<IncludeColumn>Date</IncludeColumn>"),
            })
            {
                // Each candidate request is tried in turn until a response contains
                // statusCode="0"; a thrown exception or any other status clears xmlResp and moves
                // on. The array holds one candidate.
                try
                {
                    var reqXml = BuildRequest(rq, body);
                    xmlResp = rp.ProcessRequest(ticket, reqXml);
                    // Verify the response succeeded before using it
                    if (xmlResp.Contains("statusCode=\"0\""))
                    {
                        Console.Error.WriteLine($"  clearedStatuses: {rq} succeeded");
                        // break leaves the successful response in xmlResp for parsing below.
                        break;
                    }
                    Console.Error.WriteLine($"  clearedStatuses: {rq} failed (non-zero status)");
                    xmlResp = null;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"  clearedStatuses: {rq} failed: {ex.Message}");
                    xmlResp = null;
                }
            }

            // When no candidate succeeded, this throw goes to the outer catch, which logs it, and
            // the method returns [].
            if (xmlResp == null)
                throw new Exception("No report query approach worked");

            Console.Error.WriteLine("  clearedStatuses response (first 2000 chars):");
            // Only a preview is logged: a 5000-character response shows its first 2000 characters
            // followed by "...".
            Console.Error.WriteLine(xmlResp.Length > 2000 ? xmlResp.Substring(0, 2000) + "..." : xmlResp);

            var doc = new XmlDocument(); doc.LoadXml(xmlResp);

            // QBXML reports have ColDesc elements that define column IDs and names
            // First, find which colID corresponds to TxnID and which to ClearedStatus
            var colDescs = doc.SelectNodes("//ColDesc");
            // -1 marks a column that was not found; the row scan below runs only when both columns
            // were found.
            int txnIdCol = -1, clearedCol = -1;
            if (colDescs != null)
            {
                for (int i = 0; i < colDescs.Count; i++)
                {
                    var colId = colDescs[i]!.Attributes?["colID"]?.Value ?? "";
                    var colType = Node(colDescs[i]!, "ColType");
                    // A column is matched by the text of its ColType child and its numeric colID
                    // attribute, so ColDesc colID="3" with ColType TxnID gives txnIdCol 3. A later
                    // matching ColDesc overwrites an earlier one.
                    if (colType == "TxnID") { txnIdCol = int.TryParse(colId, out var id) ? id : -1; }
                    if (colType == "ClearedStatus") { clearedCol = int.TryParse(colId, out var id) ? id : -1; }
                }
            }
            Console.Error.WriteLine($"  clearedStatuses: txnIdCol={txnIdCol}, clearedCol={clearedCol}");

            // DataRow elements contain ColData with colID matching these IDs
            if (txnIdCol >= 0 && clearedCol >= 0)
            {
                // "//DataRow" collects data rows at any depth of the report.
                var rows = doc.SelectNodes("//DataRow");
                if (rows != null)
                {
                    foreach (XmlNode row in rows)
                    {
                        var colNodes = row.SelectNodes("ColData");
                        if (colNodes != null)
                        {
                            string txnId = "", status = "";
                            foreach (XmlNode col in colNodes)
                            {
                                var cid = col.Attributes?["colID"]?.Value ?? "";
                                var cval = col.Attributes?["value"]?.Value ?? "";
                                // colID attributes are compared as strings, e.g. "3" against
                                // txnIdCol.ToString(), which is "3".
                                if (cid == txnIdCol.ToString()) txnId = cval;
                                if (cid == clearedCol.ToString()) status = cval;
                            }
                            // Rows missing either value are skipped and add nothing to the array.
                            if (!string.IsNullOrEmpty(txnId) && !string.IsNullOrEmpty(status))
                            {
                                if (!first) sb.Append(",");
                                first = false;
                                sb.Append($"{{\"txnID\":\"{Esc(txnId)}\",\"status\":\"{Esc(status)}\"}}");
                            }
                        }
                    }
                }
            }
            // The log reports only 0 or "some"; first is still true exactly when no pair was
            // written.
            Console.Error.WriteLine($"  clearedStatuses: exported {(first ? "0" : "some")} records");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"  clearedStatuses: report query failed: {ex.Message}");
        }

        sb.Append("]");
        return sb.ToString();
    }

    private static string Node(XmlNode parent, string child)
    {
        // child is evaluated as a relative XPath, so both "Name" and "SalesOrPurchase/Desc" work.
        // Returns the InnerText of the first match, including text from all its descendants, or ""
        // when nothing matches.
        return parent.SelectSingleNode(child)?.InnerText ?? "";
    }

    private static string Nested(XmlNode parent, string parentName, string child)
    {
        // Two-step lookup, first parentName and then child under it; "" when either level is
        // missing. parentName may itself be a path such as "SalesAndPurchase/IncomeAccountRef".
        return parent.SelectSingleNode(parentName)?.SelectSingleNode(child)?.InnerText ?? "";
    }

    private static string Dec(XmlNode parent, params string[] names)
    {
        // Returns the first candidate that exists and parses as an invariant-culture number,
        // formatted with two to six decimals: "1,234.5" gives "1234.50" and "0.1234567" gives
        // "0.123457". A candidate that exists but fails to parse is skipped.
        foreach (var name in names)
        {
            var node = parent.SelectSingleNode(name);
            if (node != null && decimal.TryParse(node.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out var val))
                return val.ToString("0.00####", CultureInfo.InvariantCulture);
        }
        // With no usable candidate the result is "0.00", so a missing value and a real zero export
        // identically.
        return "0.00";
    }

    private static string Bool(XmlNode parent, string name)
    {
        // Exact, case-sensitive comparison: "True" or a missing element gives false. The result is
        // a bare JSON literal for unquoted placement.
        return Node(parent, name) == "true" ? "true" : "false";
    }

    private static string ExportDataExt(XmlNode parent)
    {
        // Reads only DataExtRet elements directly under parent and exports each as a name/value
        // pair of strings.
        var nodes = parent.SelectNodes("DataExtRet");
        // Returning "[]" instead of null lets every caller embed the result without a check.
        if (nodes == null || nodes.Count == 0) return "[]";
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (XmlNode n in nodes)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append($"{{\"name\":\"{Esc(Node(n, "DataExtName"))}\",\"value\":\"{Esc(Node(n, "DataExtValue"))}\"}}");
        }
        sb.Append("]");
        return sb.ToString();
    }

    private static string Esc(string? s)
    {
        // Produces text for placement between JSON quotes without adding the quotes; callers write
        // them. Null yields an empty result.
        if (s == null) return "";
        // The starting capacity leaves room for a few escapes before the builder has to grow.
        var sb = new StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20) sb.AppendFormat("\\u{0:X4}", (int)c);
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
