// Stand-in for the outside servers Focus calls: config centre, SMS gateway (SOAP wmgw.asmx and the
// signed send_single), U8 EAI import and the K3 Cloud Web API. Every answer is computed from the
// request; state (balance, ids, saved K3 documents) is kept in memory. Settings: config.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5099");
}
var app = builder.Build();

var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json"))).AsObject();
string Setting(string key) => settings[key]?.ToString();

object gate = new object();
long balance = long.Parse(Setting("sms:balance") ?? "0");
long nextMsgId = long.Parse(DateTime.Now.ToString("yyMMddHHmmss")) * 10000; // 16 digits
long nextU8Key = 1000;
var voucherNumbers = new Dictionary<string, int>();
long nextK3Id = 100000;
var k3Docs = new List<K3Doc>();

// ---------------- config centre ----------------
app.MapGet("/config/get", (string key) =>
{
    var list = new JsonArray();
    foreach (string k in (key ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct())
    {
        if (settings.ContainsKey(k))
        {
            list.Add(new JsonObject { ["Key"] = k, ["Value"] = Setting(k) });
        }
    }
    return Results.Text(list.ToJsonString(), "application/json; charset=utf-8");
});

// ---------------- SMS gateway ----------------
bool AccountOk(string user, string pwd) => user == Setting("sms:user") && pwd == Setting("sms:pwd");

// Sends one message on the account: "" when sent (balance drops by one), else an error code.
string Send(string mobiles, string msg, int count)
{
    string[] list = (mobiles ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (list.Length == 0 || list.Length != count || string.IsNullOrEmpty(msg)) return "-2";
    lock (gate)
    {
        if (balance <= 0) return "-3";
        balance--;
        return "";
    }
}

string NewMsgId() { lock (gate) { return (++nextMsgId).ToString(); } }

app.MapPost("/MWGate/wmgw.asmx", async (HttpRequest request) =>
{
    XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
    XNamespace tempuri = "http://tempuri.org/";
    XElement call;
    try
    {
        string text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
        call = XDocument.Parse(text).Root.Element(soap + "Body").Elements().First();
    }
    catch (Exception e)
    {
        return Fault("Bad request: " + e.Message);
    }
    string Field(string name) => call.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
    string op = call.Name.LocalName;
    string result;
    if (op == "MongateSendSubmit")
    {
        if (!AccountOk(Field("userId"), Field("password"))) result = "-1";
        else
        {
            int.TryParse(Field("iMobiCount"), out int count);
            result = Send(Field("pszMobis"), Field("pszMsg"), count);
            if (result == "") result = NewMsgId();
        }
    }
    else if (op == "MongateQueryBalance")
    {
        if (!AccountOk(Field("userId"), Field("password"))) result = "-1";
        else lock (gate) { result = balance.ToString(); }
    }
    else
    {
        // Only MongateSendSubmit and MongateQueryBalance are answered; the gateway's other
        // operations in the message contracts, such as MongateMULTIXSend, MongateCsGetSmsExEx and
        // MongateGetDeliver, get a SOAP fault here instead of a result.
        return Fault("Unknown operation " + op);
    }
    var reply = new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
        new XElement(soap + "Body", new XElement(tempuri + (op + "Response"), new XElement(tempuri + (op + "Result"), result)))));
    return Results.Text(reply.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");

    IResult Fault(string message)
    {
        var fault = new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
            new XElement(soap + "Body", new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", message)))));
        return Results.Text(fault.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", statusCode: 500);
    }
});

app.MapGet("/sms/v2/std/send_single", (string userid, string pwd, string mobile, string content, string timestamp) =>
{
    string expected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(userid + "00000000" + Setting("sms:pwd") + timestamp))).ToLowerInvariant();
    // Answers as the callers read it: the message id when sent, else a short negative error code.
    if (userid != Setting("sms:user") || pwd != expected) return Results.Text("-1");
    string error = Send(mobile, content, 1);
    return Results.Text(error != "" ? error : NewMsgId());
});

// ---------------- U8 EAI ----------------
app.MapPost("/u8eai/import.asp", async (HttpRequest request) =>
{
    string text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    XElement root = null;
    string error = null;
    try { root = XDocument.Parse(text).Root; }
    catch (Exception e) { error = "XML格式错误: " + e.Message; }
    XElement voucher = root?.Element("voucher");
    if (error == null && root.Name.LocalName != "ufinterface") error = "根节点不是ufinterface";
    else if (error == null && !root.Elements().Any()) error = "没有单据内容";
    else if (error == null && voucher != null && !(voucher.Element("voucher_body")?.Elements().Any() ?? false)) error = "凭证没有分录";
    else if (error == null && voucher == null && root.Descendants("body").Any(b => !b.Elements().Any())) error = "单据没有表体行";

    var reply = new XElement("ufinterface",
        new XAttribute("sender", "u8"),
        new XAttribute("receiver", (string)root?.Attribute("sender") ?? ""),
        new XAttribute("roottag", (string)root?.Attribute("roottag") ?? ""),
        new XAttribute("proc", (string)root?.Attribute("proc") ?? ""));
    var item = new XElement("item", new XAttribute("succeed", error == null ? "0" : "1"), new XAttribute("dsc", error ?? ""));
    // Only the XML's shape is checked and nothing in it is kept: a success just takes the next
    // u8key and, for a voucher, the next number for its period and type, unlike U8 EAI, which
    // imports the document into U8.
    if (error == null)
    {
        lock (gate)
        {
            item.Add(new XAttribute("u8key", (++nextU8Key).ToString()));
            if (voucher != null)
            {
                XElement head = voucher.Element("voucher_head");
                string period = head?.Element("accounting_period")?.Value;
                if (string.IsNullOrEmpty(period)) period = DateTime.Now.Month.ToString();
                string type = head?.Element("voucher_type")?.Value;
                if (string.IsNullOrEmpty(type)) type = "记";
                string counter = period + "/" + type;
                voucherNumbers[counter] = voucherNumbers.GetValueOrDefault(counter) + 1;
                item.Add(new XAttribute("u8voucher_id", voucherNumbers[counter].ToString()),
                    new XAttribute("u8accounting_period", period),
                    new XAttribute("voucher_type", type));
            }
        }
    }
    reply.Add(item);
    return Results.Text(reply.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
});

// ---------------- K3 Cloud Web API ----------------
JsonObject K3Error(string field, string message) => new JsonObject
{
    ["Result"] = new JsonObject
    {
        ["ResponseStatus"] = new JsonObject
        {
            ["IsSuccess"] = false,
            ["ErrorCode"] = "500",
            ["MsgCode"] = "9",
            ["Errors"] = new JsonArray(new JsonObject { ["DIndex"] = 0, ["FieldName"] = field, ["Message"] = message }),
            ["SuccessEntitys"] = new JsonArray(),
            ["SuccessMessages"] = new JsonArray()
        }
    }
};

JsonObject K3Success(JsonArray entities, string id, string number) => new JsonObject
{
    ["Result"] = new JsonObject
    {
        ["ResponseStatus"] = new JsonObject
        {
            ["IsSuccess"] = true,
            ["ErrorCode"] = "0",
            ["MsgCode"] = "0",
            ["Errors"] = new JsonArray(),
            ["SuccessEntitys"] = entities,
            ["SuccessMessages"] = new JsonArray()
        },
        ["Id"] = id,
        ["Number"] = number,
        ["NeedReturnData"] = new JsonArray()
    }
};

JsonObject Entity(int index, string id, string number) => new JsonObject { ["DIndex"] = index, ["Id"] = id, ["Number"] = number };

// Saves one model of the form; caller holds the lock.
K3Doc SaveDoc(string formid, JsonObject model)
{
    string number = model["FBillNo"]?.ToString();
    if (string.IsNullOrEmpty(number)) number = model["FNumber"]?.ToString();
    nextK3Id++;
    if (string.IsNullOrEmpty(number)) number = formid + nextK3Id;
    var doc = new K3Doc(formid, nextK3Id.ToString(), number, model);
    k3Docs.Add(doc);
    return doc;
}

// The Ids (comma text or array) and Numbers (array or comma text) named by the data.
List<string> Named(JsonObject data, string name)
{
    JsonNode node = data[name];
    if (node is JsonArray array) return array.Select(x => x?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
    return (node?.ToString() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}

app.MapPost("/k3cloud/{operation}", async (string operation, HttpRequest request) =>
{
    string text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    JsonNode reply = Handle(operation, text);
    // A query always answers rows; its error object comes as the only row.
    if (operation == "ExecuteBillQuery" && reply is JsonObject) reply = new JsonArray(reply);
    return Results.Text(reply.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), "application/json; charset=utf-8");
});

JsonNode Handle(string operation, string text)
{
    JsonObject call, data;
    try
    {
        call = JsonNode.Parse(text).AsObject();
        data = JsonNode.Parse(call["data"]?.ToString() ?? "").AsObject();
    }
    catch (Exception e)
    {
        return K3Error("data", "数据不是有效的JSON: " + e.Message);
    }
    if (string.IsNullOrEmpty(call["acctid"]?.ToString())) return K3Error("acctid", "没有指定数据中心");
    string formid = call["formid"]?.ToString();

    if (operation == "ExecuteBillQuery")
    {
        string queryForm = data["FormId"]?.ToString();
        if (string.IsNullOrEmpty(queryForm)) return K3Error("FormId", "查询没有指定FormId");
        string[] keys = (data["FieldKeys"]?.ToString() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string filter = data["FilterString"]?.ToString() ?? "";
        int.TryParse(data["TopRowCount"]?.ToString(), out int top);
        var rows = new JsonArray();
        lock (gate)
        {
            // FilterString is not evaluated as K3 Cloud evaluates it: a saved document of the form
            // matches when the filter text merely contains its number or id, so FBillNo='SO10'
            // also matches a document numbered SO1, and an empty filter matches all.
            foreach (K3Doc doc in k3Docs.Where(d => d.FormId == queryForm && (filter == "" || filter.Contains(d.Number) || filter.Contains(d.Id))))
            {
                if (top > 0 && rows.Count >= top) break;
                var row = new JsonObject();
                foreach (string key in keys)
                {
                    row[key] = key == "FID" ? doc.Id : (key == "FBillNo" || key == "FNumber") ? doc.Number : doc.Model[key]?.DeepClone();
                }
                rows.Add(row);
            }
        }
        return rows;
    }

    if (string.IsNullOrEmpty(formid)) return K3Error("formid", "没有指定表单");
    lock (gate)
    {
        if (operation == "Save")
        {
            if (data["Model"] is not JsonObject model) return K3Error("Model", "没有单据数据Model");
            // Each Save adds a new document with a new id, even when the model carries an FID,
            // which K3 Cloud treats as a change to that existing document.
            K3Doc doc = SaveDoc(formid, (JsonObject)model.DeepClone());
            return K3Success(new JsonArray(Entity(0, doc.Id, doc.Number)), doc.Id, doc.Number);
        }
        if (operation == "BatchSave")
        {
            if (data["Model"] is not JsonArray models || models.Count == 0 || models.Any(m => m is not JsonObject)) return K3Error("Model", "Model不是单据数组");
            var entities = new JsonArray();
            for (int i = 0; i < models.Count; i++)
            {
                K3Doc doc = SaveDoc(formid, (JsonObject)models[i].DeepClone());
                entities.Add(Entity(i, doc.Id, doc.Number));
            }
            return K3Success(entities, null, null);
        }
        if (operation == "ExcuteOperation" && string.IsNullOrEmpty(call["opNumber"]?.ToString())) return K3Error("opNumber", "没有指定操作");
        if (!new[] { "Delete", "Submit", "Audit", "UnAudit", "CancelAssign", "Push", "ExcuteOperation" }.Contains(operation)) return K3Error("operation", "不支持的操作 " + operation);

        var named = Named(data, "Ids").Select(id => k3Docs.FirstOrDefault(d => d.FormId == formid && d.Id == id) ?? new K3Doc(formid, id, null, null))
            .Concat(Named(data, "Numbers").Select(n => k3Docs.FirstOrDefault(d => d.FormId == formid && d.Number == n) ?? new K3Doc(formid, null, n, null)))
            .ToList();
        if (named.Count == 0) return K3Error("Ids", "没有指定单据Ids或Numbers");
        var result = new JsonArray();
        // Apart from Delete dropping a saved document, these operations change nothing kept here
        // and report every named document as succeeded, even one never saved, where K3 Cloud runs
        // the operation on each document and can refuse it.
        for (int i = 0; i < named.Count; i++)
        {
            K3Doc doc = named[i];
            if (operation == "Delete") k3Docs.Remove(doc);
            if (operation == "Push")
            {
                // The pushed (target) document gets a new id and number.
                nextK3Id++;
                // The pushed document is not kept, so a later query or operation cannot find it,
                // unlike K3 Cloud, which saves the target document.
                doc = new K3Doc(data["TargetFormId"]?.ToString() ?? formid, nextK3Id.ToString(), "PUSH" + nextK3Id, null);
            }
            result.Add(Entity(i, doc.Id, doc.Number));
        }
        return K3Success(result, null, null);
    }
}

app.Run();

record K3Doc(string FormId, string Id, string Number, JsonObject Model);
