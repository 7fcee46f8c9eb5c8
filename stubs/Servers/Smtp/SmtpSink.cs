// Stand-in for an SMTP server: accepts every message on 127.0.0.1 (HELO/EHLO, MAIL, RCPT, DATA, RSET, NOOP, QUIT) and keeps it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Servers.Smtp
{
    public sealed class SmtpSink : IDisposable
    {
        public sealed class Mensagem
        {
            public string De { get; set; }
            public List<string> Para { get; } = new List<string>();
            /// <summary>The message as sent (headers and body, MIME encoded).</summary>
            public string Dados { get; set; }
        }

        private readonly TcpListener _listener;

        public int Port { get; }

        public ConcurrentQueue<Mensagem> Mensagens { get; } = new ConcurrentQueue<Mensagem>();

        /// <param name="port">The port; 0 takes a free one.</param>
        public SmtpSink(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(Aceitar);
        }

        private async Task Aceitar()
        {
            while (true)
            {
                TcpClient cliente;
                try
                {
                    cliente = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Atender(cliente));
            }
        }

        private void Atender(TcpClient cliente)
        {
            using (cliente)
            using (var stream = cliente.GetStream())
            using (var leitor = new StreamReader(stream, Encoding.ASCII))
            using (var escritor = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                escritor.WriteLine("220 localhost SMTP stand-in");
                var atual = new Mensagem();
                string linha;
                while ((linha = leitor.ReadLine()) != null)
                {
                    string comando = linha.Length >= 4 ? linha.Substring(0, 4).ToUpperInvariant() : linha.ToUpperInvariant();
                    if (comando == "EHLO" || comando == "HELO")
                        escritor.WriteLine("250 localhost");
                    else if (comando == "MAIL")
                    {
                        atual = new Mensagem { De = Endereco(linha) };
                        escritor.WriteLine("250 OK");
                    }
                    else if (comando == "RCPT")
                    {
                        // RCPT is accepted even before any MAIL command, where an SMTP server
                        // following RFC 5321 answers 503 for the bad sequence; the recipient then
                        // joins the message made on connect or after the last DATA.
                        atual.Para.Add(Endereco(linha));
                        escritor.WriteLine("250 OK");
                    }
                    else if (comando == "DATA")
                    {
                        // DATA is accepted with no sender or recipients, which RFC 5321 answers
                        // with 503 instead.
                        escritor.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        var dados = new StringBuilder();
                        while ((linha = leitor.ReadLine()) != null && linha != ".")
                            dados.Append(linha.StartsWith("..", StringComparison.Ordinal) ? linha.Substring(1) : linha).Append("\r\n");
                        atual.Dados = dados.ToString();
                        Mensagens.Enqueue(atual);
                        atual = new Mensagem();
                        escritor.WriteLine("250 OK: queued");
                    }
                    else if (comando == "QUIT")
                    {
                        escritor.WriteLine("221 Bye");
                        return;
                    }
                    else if (comando == "RSET" || comando == "NOOP")
                        escritor.WriteLine("250 OK");
                    else
                        escritor.WriteLine("502 Command not implemented");
                }
            }
        }

        private static string Endereco(string linha)
        {
            int inicio = linha.IndexOf('<');
            int fim = linha.IndexOf('>');
            return inicio >= 0 && fim > inicio ? linha.Substring(inicio + 1, fim - inicio - 1) : linha.Substring(linha.IndexOf(':') + 1).Trim();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
