// Stand-in for the IC-EDGE intercom controller, console host: IcEdgeController [port] (default 50004)
// listens on 127.0.0.1 and takes commands on stdin:
//   register <user> <ip> <display> | unregister <user> | incoming <from> <to> | answer <callId> | drop
using System;
using IcEdgeController;

int port = args.Length > 0 ? int.Parse(args[0]) : 50004;
using ControllerServer server = new ControllerServer(port);
Console.WriteLine("IC-EDGE controller stand-in listening on 127.0.0.1:" + server.Port);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    switch (words[0])
    {
        case "register" when words.Length >= 3:
            server.Register(words[1], words[2], words.Length > 3 ? words[3] : words[1]);
            break;
        case "unregister" when words.Length >= 2:
            server.Unregister(words[1]);
            break;
        case "incoming" when words.Length >= 3:
            Console.WriteLine("call " + server.Incoming(words[1], words[2]));
            break;
        case "answer" when words.Length >= 2:
            Console.WriteLine(server.Answer(words[1]) ? "answered" : "no such call");
            break;
        case "drop":
            server.Drop();
            break;
        default:
            Console.WriteLine("unknown command: " + line);
            break;
    }
}
