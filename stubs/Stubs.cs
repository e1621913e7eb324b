// Stand-in for the two servers the service calls and that can't be had here: the licence
// server (EDR_PHP_URL) and the VirusTotal files API (EDR_VT_API_URL). It is not the real
// service. The licence part always refuses and encrypts nothing; the files API answers from a
// samples file. Usage: Stubs PORT [SAMPLES], listening on http://127.0.0.1:PORT/.
// SAMPLES holds a line a known file: "sha256 malicious suspicious undetected harmless".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine("listening");
while (true)
{
    var ctx = listener.GetContext();
    int status = 200;
    string body;
    if (ctx.Request.HttpMethod == "POST")
    {
        // The licence server: a form post of action, key, token and hwid.
        var form = HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd());
        string? action = form["action"];
        body = form["token"] != Environment.GetEnvironmentVariable("EDR_SECRET_TOKEN") ? "ACCESS_DENIED"
            : action == "check_license" ? "LICENSE_INVALID"
            : action == "start_trial" ? "TRIAL_EXPIRED"
            : "ACCESS_DENIED";
        Console.WriteLine($"POST action={action} key={form["key"]} -> {body}");
    }
    else
    {
        // The files API: GET <base>/<sha256>.
        string hash = ctx.Request.Url!.Segments.Last();
        var sample = (args.Length > 1 && File.Exists(args[1]) ? File.ReadAllLines(args[1]) : [])
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(f => f.Length == 5 && f[0].Equals(hash, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(ctx.Request.Headers["x-apikey"])) { status = 401; body = "no api key"; }
        else if (sample == null) { status = 404; body = "not found"; }
        else body = $"{{\"data\":{{\"attributes\":{{\"last_analysis_stats\":{{\"malicious\":{sample[1]},\"suspicious\":{sample[2]},\"undetected\":{sample[3]},\"harmless\":{sample[4]}}}}}}}}}";
        Console.WriteLine($"GET {hash} -> {status}");
    }
    ctx.Response.StatusCode = status;
    byte[] bytes = Encoding.UTF8.GetBytes(body);
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}
