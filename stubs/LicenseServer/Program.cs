// Stand-in for the licence server https://toolbox-vendor.example, which can't be had here.
// It always refuses: "none 0 卡密无效" for activate, "none 0 本机未获授权" for every other request.
// Point the program at it with ZQTOOLBOX_LICENSE_SERVER=http://localhost:8765.
var listener = new System.Net.HttpListener();
listener.Prefixes.Add("http://localhost:8765/");
listener.Start();
System.Console.WriteLine("licence server stand-in on http://localhost:8765/ (always refuses)");
while (true)
{
    var context = listener.GetContext();
    string answer = context.Request.Url!.AbsolutePath.TrimEnd('/') == "/activate" ? "none 0 卡密无效" : "none 0 本机未获授权";
    byte[] body = System.Text.Encoding.UTF8.GetBytes(answer);
    context.Response.ContentType = "text/plain; charset=utf-8";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
