// Run: csharp -r:Intel.ItaLib/bin/Debug/net48/Intel.ItaLib.dll -r:Intel.Ita/bin/Debug/net48/Intel.Ita.dll examples/wamp.csx
// Then: nc 127.0.0.1 50761   (first line: demo/echo; every later line is answered)
using Intel.Ita;

public class EchoSession : WampSession
{
    public EchoSession(WampEncoding encoding) : base(encoding) { }
    public override void ReceiveMessage(IWampMessage msg) { OnSendMessage(new WampMessageJson("[\"echo\"," + ((WampMessageJson)msg).Json + "]")); }
    public override void CloseSession(string reason) { }
}

var ita = new ItaService();
ita.RegisterEndpoint("demo/echo", null, null, new WampSessionFactory<EchoSession>());
print("WAMP endpoint demo/echo on 127.0.0.1:50761; Enter stops.");
var line = Console.ReadLine();
