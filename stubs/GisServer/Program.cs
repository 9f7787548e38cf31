// Stand-in for two outside servers that the program talks to; they can't be had here:
// - the vendor's licence/update/statistics server (http://127.0.0.1:8085/service/handler.ashx):
//   it refuses every act, as a server that holds no licence for this organisation would;
// - the GIS ZhKH portal (https://127.0.0.1:8443 for dom.gosuslugi.ru and my.dom.gosuslugi.ru):
//   sign-in, the organisation cabinet with received debt requests, exports and answers.
// Usage: GisServer <data.json>. The data file holds users and requests; it is written back after each change.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using OfficeOpenXml;

var dataFile = args.Length > 0 ? args[0] : "gis-data.json";
var portal = new Portal(dataFile);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 8085);
    k.Listen(IPAddress.Loopback, 8443, o => o.UseHttps(Portal.MakeCertificate()));
});
var app = builder.Build();

// licence, version and statistics server: every act is refused
app.MapGet("/service/handler.ashx", (HttpRequest req) =>
{
    var query = Uri.UnescapeDataString(req.QueryString.Value ?? "").TrimStart('?');
    var act = req.Query["act"].ToString();
    var json = query.Split('&').FirstOrDefault(p => p.StartsWith("{")) ?? "";
    Console.WriteLine($"licence: act={(act == "" ? "none" : act)} json={json}");
    return Results.Text("{\"HasError\":true,\"Message\":\"стенд сервера лицензий: в доступе отказано (act=" + (act == "" ? "none" : act) + ")\"}",
        "application/json; charset=utf-8");
});

// sign-in (dom.gosuslugi.ru)
app.MapGet("/", (HttpContext c) => portal.Home(c));
app.MapGet("/login", (HttpContext c) => portal.LoginPage(c, null));
app.MapPost("/login", (HttpContext c, CancellationToken ct) => portal.LoginPost(c));
app.MapPost("/login/code", (HttpContext c, CancellationToken ct) => portal.CodePost(c, "sms"));
app.MapPost("/login/anomaly", (HttpContext c, CancellationToken ct) => portal.CodePost(c, "anomaly"));
app.MapPost("/login/org", (HttpContext c, CancellationToken ct) => portal.OrgPost(c));
app.MapGet("/logout", (HttpContext c) => portal.Logout(c));

// organisation cabinet (my.dom.gosuslugi.ru)
app.MapGet("/organization-cabinet/", (HttpContext c) => portal.Cabinet(c));
app.MapGet("/organization-cabinet/api/requests", (HttpContext c) => portal.Search(c));
app.MapPost("/organization-cabinet/api/export", (HttpContext c) => portal.MakeExport(c));
app.MapGet("/organization-cabinet/export/{guid}", (HttpContext c, string guid) => portal.GetExport(c, guid));
app.MapGet("/organization-cabinet/debt/{id}", (HttpContext c, string id) => portal.RequestPage(c, id, null));
app.MapPost("/organization-cabinet/debt/{id}/{act}", (HttpContext c, string id, string act, CancellationToken ct) => portal.RequestAct(c, id, act));

Console.WriteLine("GisServer: licence http://127.0.0.1:8085, portal https://127.0.0.1:8443, data " + Path.GetFullPath(dataFile));
app.Run();

class Org { public string name { get; set; } public string ogrn { get; set; } }
class User
{
    public string login { get; set; }
    public string password { get; set; }
    public bool sms { get; set; }
    public bool anomaly { get; set; }
    public List<Org> orgs { get; set; } = new();
}
class Answer
{
    public bool debt { get; set; }
    public string lastName { get; set; }
    public string firstName { get; set; }
    public string middleName { get; set; }
    public string snils { get; set; }
    public string description { get; set; }
    public List<string> files { get; set; } = new();
}
class Req
{
    public string id { get; set; }
    public string number { get; set; }
    public string ogrn { get; set; }
    public string received { get; set; }   // dd.MM.yyyy; absent: today
    public string deadline { get; set; }   // dd.MM.yyyy; absent: 30 days after received
    public string periodFrom { get; set; }
    public string periodTo { get; set; }
    public string houseGuid { get; set; }
    public string houseAddress { get; set; }
    public string flat { get; set; }
    public string state { get; set; } = "new"; // new, saved, sent
    public Answer answer { get; set; }
}
class Data { public List<User> users { get; set; } = new(); public List<Req> requests { get; set; } = new(); }
class Session { public string login; public string stage; public string code; public string ogrn; }
class Export { public string guid; public string name; public string ogrn; public DateTime created; public byte[] data; }

class Portal
{
    const string Sent = "Ответ отправлен", NotSent = "Ответ не отправлен";
    readonly string file;
    readonly Data data;
    readonly Dictionary<string, Session> sessions = new();
    readonly List<Export> exports = new();
    readonly object sync = new();

    public Portal(string file)
    {
        this.file = file;
        data = JsonSerializer.Deserialize<Data>(File.ReadAllText(file));
        foreach (var r in data.requests)
        {
            r.received ??= DateTime.Today.ToString("dd.MM.yyyy");
            r.deadline ??= Date(r.received).AddDays(30).ToString("dd.MM.yyyy");
        }
        Save();
    }

    public static X509Certificate2 MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var cr = new CertificateRequest("CN=dom.gosuslugi.ru", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("dom.gosuslugi.ru");
        san.AddDnsName("my.dom.gosuslugi.ru");
        cr.CertificateExtensions.Add(san.Build());
        using var cert = cr.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    void Save() => File.WriteAllText(file, JsonSerializer.Serialize(data, new JsonSerializerOptions
    { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

    static DateTime Date(string s) => DateTime.ParseExact(s, "dd.MM.yyyy", null);
    static string H(string s) => WebUtility.HtmlEncode(s ?? "");
    static bool Expired(Req r) => DateTime.Today > Date(r.deadline);
    // a request whose deadline passed unanswered got the portal's automatic answer
    static string Status(Req r) => r.state == "sent" || Expired(r) ? Sent : NotSent;

    static IResult Page(string title, string body, string script = "") => Results.Content(
        "<!DOCTYPE html><html><head><meta charset='utf-8'><title>" + title + "</title><style>" +
        ".dialog,.notice{border:1px solid #888;padding:8px;margin:8px 0}.selected{background:#cde}" +
        ".sub-info{cursor:pointer;padding:6px;border:1px solid #ccc;margin:4px}</style></head><body>" +
        body + "<script>" + script + "</script></body></html>", "text/html; charset=utf-8");

    Session Sess(HttpContext c)
    {
        lock (sync)
            return c.Request.Cookies.TryGetValue("sid", out var sid) && sessions.TryGetValue(sid, out var s) ? s : null;
    }

    Session Signed(HttpContext c)
    {
        var s = Sess(c);
        return s != null && s.stage == "ok" ? s : null;
    }

    static string Header() => "<div class='header'>ГИС ЖКХ <a class='account-logout' href='https://dom.gosuslugi.ru/logout'>Выйти</a></div>";

    public IResult Home(HttpContext c) => Signed(c) != null
        ? Page("ГИС ЖКХ", Header() + "<a href='https://my.dom.gosuslugi.ru/organization-cabinet/'>Личный кабинет</a>")
        : Page("ГИС ЖКХ", "<a class='portal-header__signin-action' href='/login'>Войти</a>");

    public IResult LoginPage(HttpContext c, string error)
    {
        var s = Sess(c);
        switch (s?.stage)
        {
            case "ok":
                return Results.Redirect("/");
            case "sms":
                return Page("Код", "<p>Введите код из СМС</p><form method='post' action='/login/code'>" +
                    "<input class='code-input' name='code' autocomplete='off'></form>");
            case "anomaly":
                return Page("Уведомление", "<div class='anomaly__plain-text'>Вход с нового устройства. " +
                    "<b>Введите код подтверждения</b>, отправленный на вашу почту</div>" +
                    "<form method='post' action='/login/anomaly'><input name='code' autocomplete='off'></form>");
            case "org":
                var user = data.users.First(u => u.login == s.login);
                return Page("Выбор организации", "<p>Выберите организацию</p>" + string.Concat(user.orgs.Select(o =>
                    "<div class='sub-info' onclick=\"sel(this,'" + H(o.ogrn) + "')\">" + H(o.name) + ", ОГРН " + H(o.ogrn) + "</div>")) +
                    "<form method='post' action='/login/org'><input type='hidden' name='ogrn' id='ogrn'>" +
                    "<button class='submit' type='submit'>Продолжить</button></form>",
                    "function sel(e,o){document.querySelectorAll('.sub-info').forEach(function(x){x.classList.remove('selected')});" +
                    "e.classList.add('selected');document.getElementById('ogrn').value=o;}");
        }
        return Page("Вход", (error == null ? "" : "<div class='ui-message-error'>" + H(error) + "</div>") +
            "<form method='post' action='/login'><p>Логин <input id='login' name='login'></p>" +
            "<p>Пароль <input id='password' name='password' type='password'></p>" +
            "<button id='loginByPwdButton' class='plain-button' type='submit'>Войти</button></form>");
    }

    public async Task<IResult> LoginPost(HttpContext c)
    {
        var f = await c.Request.ReadFormAsync();
        var user = data.users.FirstOrDefault(u => u.login == f["login"] && u.password == f["password"]);
        if (user == null)
            return LoginPage(c, "Неверные логин или пароль");
        var s = new Session { login = user.login, stage = Next(user, null) };
        var sid = Guid.NewGuid().ToString("N");
        lock (sync) sessions[sid] = s;
        c.Response.Cookies.Append("sid", sid, new CookieOptions { Domain = "dom.gosuslugi.ru", Path = "/", Secure = true, HttpOnly = true });
        NewCode(s);
        return Results.Redirect("/login");
    }

    // sign-in steps in order: password, SMS code, anomaly notice, organisation
    static string Next(User u, string stage)
    {
        var steps = new List<string>();
        if (u.sms) steps.Add("sms");
        if (u.anomaly) steps.Add("anomaly");
        steps.Add("org");
        return steps[stage == null ? 0 : steps.IndexOf(stage) + 1];
    }

    static void NewCode(Session s)
    {
        if (s.stage != "sms" && s.stage != "anomaly") return;
        s.code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
        Console.WriteLine($"{(s.stage == "sms" ? "SMS" : "anomaly")} code for {s.login}: {s.code}");
    }

    public async Task<IResult> CodePost(HttpContext c, string stage)
    {
        var s = Sess(c);
        var f = await c.Request.ReadFormAsync();
        if (s == null || s.stage != stage)
            return Results.Redirect("/login");
        if (f["code"].ToString().Trim() != s.code)
        {
            s.stage = null; // sign in again
            return Page("Ошибка", "<span class='error-label'>Неверный код подтверждения</span> <a href='/login'>Войти заново</a>");
        }
        s.stage = Next(data.users.First(u => u.login == s.login), stage);
        NewCode(s);
        return Results.Redirect("/login");
    }

    public async Task<IResult> OrgPost(HttpContext c)
    {
        var s = Sess(c);
        var f = await c.Request.ReadFormAsync();
        if (s == null || s.stage != "org")
            return Results.Redirect("/login");
        var ogrn = f["ogrn"].ToString();
        if (data.users.First(u => u.login == s.login).orgs.Any(o => o.ogrn == ogrn))
        {
            s.ogrn = ogrn;
            s.stage = "ok";
            return Results.Redirect("/");
        }
        return Results.Redirect("/login");
    }

    public IResult Logout(HttpContext c)
    {
        lock (sync)
            if (c.Request.Cookies.TryGetValue("sid", out var sid)) sessions.Remove(sid);
        return Results.Redirect("https://dom.gosuslugi.ru/");
    }

    public IResult Cabinet(HttpContext c)
    {
        var s = Signed(c);
        if (s == null) return Results.Redirect("https://dom.gosuslugi.ru/login");
        string registry;
        lock (sync)
            registry = string.Concat(exports.Where(e => e.ogrn == s.ogrn).OrderByDescending(e => e.created).Select(e =>
                DateTime.Now - e.created < TimeSpan.FromSeconds(3)
                    ? "<div class='row'><div ng-show='!$parentScope.showProgress(rowData.guid)'>В обработке</div></div>"
                    : "<div class='row'><div ng-show='!$parentScope.showProgress(rowData.guid)'>Обработан</div>" +
                      "<a href='/organization-cabinet/export/" + e.guid + "'>" + H(e.name) + "</a></div>"));
        return Page("Личный кабинет", Header() +
            "<div id='requests'><h3>Полученные запросы о наличии задолженности</h3>" +
            "<p>Номер <input ng-model='vm.searchParameters.number' id='num'></p>" +
            "<div>Статус <multiselect2 ng-model='vm.searchParameters.statuses'><div><ul id='st'>" +
            "<li><input id='s2id_autogen1' autocomplete='off'></li></ul></div></multiselect2></div>" +
            "<p>Получен с <input ng-model='startAsString' id='start'></p>" +
            "<button class='btn-action-lg' onclick='search()'>Найти</button> " +
            "<select id='count' onchange='search()'><option>10</option><option>100</option></select> " +
            "<button class='btn-action' onclick='exportReq()'>Выгрузить</button>" +
            "<div ng-show='vm.requests.length === 0' id='none' style='display:none'>Отсутствуют результаты поиска</div>" +
            "<div id='results'></div></div>" +
            "<div id='registry'><h3>Реестр выгрузок</h3>" + registry + "</div>",
            @"var $=function(i){return document.getElementById(i)};
function route(){var r=location.hash.indexOf('#!/file/registry')==0;$('registry').style.display=r?'':'none';$('requests').style.display=r?'none':'';}
window.addEventListener('hashchange',route);route();
var st=$('s2id_autogen1');
st.addEventListener('keydown',function(e){
 var ch=Array.prototype.map.call(document.querySelectorAll('#st li.chosen'),function(l){return l.textContent});
 if(e.key=='Enter'){var v=st.value.trim();
  if((v=='Ответ не отправлен'||v=='Ответ отправлен')&&ch.indexOf(v)<0){var li=document.createElement('li');li.className='chosen';li.textContent=v;$('st').insertBefore(li,st.parentNode);}
  st.value='';e.preventDefault();}
 else if(e.key=='Backspace'&&st.value==''){var l=document.querySelectorAll('#st li.chosen');if(l.length)l[l.length-1].remove();}});
$('start').addEventListener('input',function(){var d=this.value.replace(/\D/g,'').slice(0,8);
 this.value=d.slice(0,2)+(d.length>2?'.'+d.slice(2,4):'')+(d.length>4?'.'+d.slice(4):'');});
function params(){var ch=Array.prototype.map.call(document.querySelectorAll('#st li.chosen'),function(l){return l.textContent});
 return 'number='+encodeURIComponent($('num').value)+'&statuses='+encodeURIComponent(ch.join('|'))+'&start='+encodeURIComponent($('start').value)+'&count='+$('count').value;}
function search(){fetch('api/requests?'+params()).then(function(r){return r.text()}).then(function(h){$('results').innerHTML=h;
 $('none').style.display=$('results').querySelector('.register-card')?'none':'';});}
function exportReq(){fetch('api/export?'+params(),{method:'POST'});}");
    }

    List<Req> Find(HttpContext c, Session s)
    {
        var q = c.Request.Query;
        var number = q["number"].ToString().Trim();
        var statuses = q["statuses"].ToString().Split('|', StringSplitOptions.RemoveEmptyEntries);
        DateTime.TryParseExact(q["start"].ToString(), "dd.MM.yyyy", null, System.Globalization.DateTimeStyles.None, out var start);
        lock (sync)
            return data.requests.Where(r => r.ogrn == s.ogrn && (number == "" || r.number.Contains(number)) &&
                (statuses.Length == 0 || statuses.Contains(Status(r))) && Date(r.received) >= start).ToList();
    }

    public IResult Search(HttpContext c)
    {
        var s = Signed(c);
        if (s == null) return Results.Unauthorized();
        int.TryParse(c.Request.Query["count"], out var count);
        return Results.Content(string.Concat(Find(c, s).Take(count > 0 ? count : 10).Select(r =>
            "<div class='register-card'><a class='register-card__header-title' href='/organization-cabinet/debt/" + H(r.id) +
            "'>Запрос № " + H(r.number) + "<span> от " + r.received + "</span></a><div>" + H(r.houseAddress) + ", кв. " + H(r.flat) +
            " — " + Status(r) + "</div></div>")), "text/html; charset=utf-8");
    }

    public IResult MakeExport(HttpContext c)
    {
        var s = Signed(c);
        if (s == null) return Results.Unauthorized();
        using var p = new ExcelPackage();
        var ws = p.Workbook.Worksheets.Add("Запросы");
        var head = new[] { "Номер запроса", "Дата получения", "Срок ответа", "Окончание периода", "ОГРН", "Статус",
            "Начало периода", "GUID дома", "Адрес дома", "Квартира" };
        for (int i = 0; i < head.Length; i++) ws.Cells[1, i + 1].Value = head[i];
        int row = 2;
        foreach (var r in Find(c, s))
        {
            var v = new[] { r.number, r.received, r.deadline, r.periodTo, r.ogrn, Status(r), r.periodFrom, r.houseGuid, r.houseAddress, r.flat };
            for (int i = 0; i < v.Length; i++) ws.Cells[row, i + 1].Value = v[i];
            row++;
        }
        var e = new Export { guid = Guid.NewGuid().ToString(), ogrn = s.ogrn, created = DateTime.Now, data = p.GetAsByteArray() };
        e.name = "Выгрузка ответов на полученные запросы о наличии задолженности " + e.created.ToString("yyyy-MM-dd_HHmmss_fff") + ".xlsx";
        lock (sync) exports.Add(e);
        Console.WriteLine("portal: export " + e.name + ", rows " + (row - 2));
        return Results.Ok();
    }

    public IResult GetExport(HttpContext c, string guid)
    {
        var s = Signed(c);
        Export e;
        lock (sync) e = exports.FirstOrDefault(x => x.guid == guid && x.ogrn == s?.ogrn);
        return e == null ? Results.NotFound() : Results.File(e.data, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", e.name);
    }

    public IResult RequestPage(HttpContext c, string id, string message)
    {
        var s = Signed(c);
        if (s == null) return Results.Redirect("https://dom.gosuslugi.ru/login");
        var r = data.requests.FirstOrDefault(x => x.id == id && x.ogrn == s.ogrn);
        if (r == null) return Results.NotFound();
        var b = new StringBuilder(Header());
        b.Append("<h3>Запрос о наличии задолженности</h3><table>" +
            "<tr><th>Номер</th><td>" + H(r.number) + "</td></tr>" +
            "<tr><th>Период задолженности</th><td ng-if='::vm.request.debtReq.debtPeriod'>с " + r.periodFrom + " по " + r.periodTo + "</td></tr>" +
            "<tr><th>Адрес</th><td class='ng-binding'>" + H(r.houseAddress) + ", кв. " + H(r.flat) + "</td></tr>" +
            "<tr><th>GUID дома</th><td class='ng-binding'>" + H(r.houseGuid) + "</td></tr>" +
            "<tr><th>Срок ответа</th><td>" + r.deadline + "</td></tr></table>");
        string result = r.answer == null ? "" : "<div class='debtreq__result-type'>Результат запроса: " +
            (r.answer.debt ? "Задолженность есть" : "Задолженности нет") + "</div>";
        if (Expired(r))
        {
            if (r.state != "sent")
                b.Append("<div>Вашей организацией в установленный срок ответа на запрос не был направлен ответ, " +
                    "системой сформирован ответ об отсутствии задолженности</div>");
            b.Append("<b>Ответ отправлен</b>" + result);
        }
        else if (r.state == "sent")
            b.Append("<b>Ответ отправлен</b>" + result +
                "<div class='notice'>Ответ направлен <button class='btn-prime' onclick='this.parentNode.remove()'><span class=\"ng-binding\">ОК</span></button></div>" +
                "<button class='btn-action' onclick=\"ask('revoke','Отозвать ответ?')\">Отозвать ответ</button>");
        else if (r.state == "saved")
            b.Append(result + "<button class='btn-action' onclick=\"ask('send','Отправить ответ?')\">Отправить ответ</button>");
        else
            b.Append("<button class='btn-action' onclick=\"document.getElementById('answer').style.display=''\">Добавить ответ</button>" +
                "<form id='answer' method='post' action='/organization-cabinet/debt/" + H(r.id) + "/save' enctype='multipart/form-data'" +
                (message == null ? " style='display:none'" : "") + ">" +
                (message == null ? "" : "<span ng-bind-html='message'>" + H(message) + "</span>") +
                "<p><label><input type='radio' name='debtPresent' value='true'> Задолженность есть</label> " +
                "<label><input type='radio' name='debtPresent' value='false'> Задолженности нет</label></p>" +
                "<p>Фамилия <input name='lastName'> Имя <input name='firstName'> " +
                "Отчество <input name='middleName' ng-model='vm.debtPerson.middleName'></p>" +
                "<p>СНИЛС <input name='snils' ng-model='vm.debtPerson.snils'> Описание <input name='description'></p>" +
                "<p><input type='file' name='file1'> <input type='file' name='file2'> <input type='file' name='file3'></p>" +
                "<button class='btn-action' type='submit'>Сохранить ответ</button></form>");
        return Page("Запрос " + H(r.number), b.ToString(),
            "function ask(a,q){var d=document.createElement('div');d.className='dialog';" +
            "d.innerHTML=\"<form method='post' action='/organization-cabinet/debt/" + H(r.id) + "/\"+a+\"'>\"+q+" +
            "\" <button class='btn-action' type='submit'>Да</button> <button class='btn-cancel' type='button' onclick='this.closest(\\\".dialog\\\").remove()'>Нет</button></form>\";" +
            "document.body.appendChild(d);}");
    }

    public async Task<IResult> RequestAct(HttpContext c, string id, string act)
    {
        var s = Signed(c);
        if (s == null) return Results.Redirect("https://dom.gosuslugi.ru/login");
        var r = data.requests.FirstOrDefault(x => x.id == id && x.ogrn == s.ogrn);
        if (r == null || Expired(r)) return Results.NotFound();
        var f = await c.Request.ReadFormAsync();
        lock (sync)
        {
            if (act == "save" && r.state == "new")
            {
                var debt = f["debtPresent"].ToString();
                if (debt == "")
                    return RequestPage(c, id, "Укажите наличие задолженности");
                var a = new Answer
                {
                    debt = debt == "true", lastName = f["lastName"], firstName = f["firstName"], middleName = f["middleName"],
                    snils = f["snils"], description = f["description"],
                    files = f.Files.Where(x => x.Length > 0 || x.FileName != "").Select(x => x.FileName).ToList()
                };
                if (a.debt && (string.IsNullOrWhiteSpace(a.lastName) || string.IsNullOrWhiteSpace(a.firstName)))
                    return RequestPage(c, id, "Не заполнены фамилия и имя должника");
                r.answer = a;
                r.state = "saved";
            }
            else if (act == "send" && r.state == "saved")
                r.state = "sent";
            else if (act == "revoke" && r.state == "sent")
            {
                r.state = "new";
                r.answer = null;
            }
            Save();
        }
        Console.WriteLine($"portal: request {r.number} {act} -> {r.state}");
        return Results.Redirect("/organization-cabinet/debt/" + id);
    }
}
