// Stand-in for the game client that Core.Launch starts from the client folder: it appends its start
// to client-stand-in.log in its working folder and, when the launcher hands over a login through
// the pipe named in MELTALOR_LOGIN_PIPE, reads the five fields and logs all but the password.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Meltalor.Stubs
{
    public static class GameClient
    {
        public static void Main()
        {
            var log = Path.Combine(Environment.CurrentDirectory, "client-stand-in.log");
            File.AppendAllText(log, "started\n");
            var pipeName = Environment.GetEnvironmentVariable("MELTALOR_LOGIN_PIPE");
            if (String.IsNullOrEmpty(pipeName)) return;
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In))
            {
                pipe.Connect(30000);
                using (var reader = new StreamReader(pipe, new UTF8Encoding(false)))
                {
                    var user = reader.ReadLine();
                    reader.ReadLine();
                    File.AppendAllText(log, "login " + user + " server " + reader.ReadLine() + " game port " + reader.ReadLine() + " auth port " + reader.ReadLine() + "\n");
                }
            }
        }
    }
}
