// Stand-in for the Evatic web service, which can't be had: accepts POSTs on 127.0.0.1 for its one
// account (HTTP basic auth) and stores each body under <store>/<X-System-Id>/; wrong credentials
// get 401.
// Usage: EvaticService <port> <account> <password> <store folder>
using System;
using System.IO;
using System.Net;
using System.Text;

class EvaticService
{
    static void Main(string[] args)
    {
        string sExpected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Evatic stand-in listening on 127.0.0.1:" + args[0]);

        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            if (ctx.Request.Headers["Authorization"] != sExpected)
                ctx.Response.StatusCode = 401;
            else if (ctx.Request.HttpMethod != "POST" || !int.TryParse(ctx.Request.Headers["X-System-Id"], out int iSystemId))
                ctx.Response.StatusCode = 400;
            else
            {
                string sFolder = Path.Combine(args[3], iSystemId.ToString());
                Directory.CreateDirectory(sFolder);
                string sFile = Path.Combine(sFolder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".dat");
                using (FileStream fs = File.Create(sFile))
                    ctx.Request.InputStream.CopyTo(fs);
                Console.WriteLine("Stored " + sFile);
            }
            ctx.Response.Close();
        }
    }
}
