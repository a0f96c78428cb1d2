using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WmsServer
{
    /// <summary>
    /// Stand-in for the mail server the app sends its request log to (Util.EnviarEmail): a small
    /// SMTP receiver that takes each message and prints it.
    /// </summary>
    public static class SmtpReceiver
    {
        public static TcpListener Start(int porta, TextWriter saida)
        {
            var ouvinte = new TcpListener(IPAddress.Loopback, porta);
            ouvinte.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient cliente;
                    try { cliente = await ouvinte.AcceptTcpClientAsync(); }
                    catch (ObjectDisposedException) { return; }
                    catch (SocketException) { return; }
                    _ = Task.Run(() => Atender(cliente, saida));
                }
            });
            saida.WriteLine("smtp: ouvindo em 127.0.0.1:" + porta);
            return ouvinte;
        }

        static async Task Atender(TcpClient cliente, TextWriter saida)
        {
            using (cliente)
            {
                var fluxo = cliente.GetStream();
                var leitor = new StreamReader(fluxo, Encoding.UTF8);
                var escritor = new StreamWriter(fluxo, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                await escritor.WriteLineAsync("220 smtp stand-in");
                var destinatarios = new List<string>();
                string remetente = null, linha;
                // Any command not matched below, AUTH, STARTTLS and RSET included, gets 250 ok,
                // and DATA is accepted with no MAIL FROM or RCPT TO before it. An SMTP server
                // answers 500 to unknown commands and 503 to commands out of order. The recipients
                // also stay listed for later messages on the same connection, whereas an SMTP
                // server starts each mail transaction with an empty recipient list.
                while ((linha = await leitor.ReadLineAsync()) != null)
                {
                    var comando = linha.ToUpperInvariant();
                    if (comando.StartsWith("EHLO") || comando.StartsWith("HELO"))
                        await escritor.WriteLineAsync("250 ok");
                    else if (comando.StartsWith("MAIL FROM:"))
                    {
                        remetente = linha.Substring(10).Trim();
                        await escritor.WriteLineAsync("250 ok");
                    }
                    else if (comando.StartsWith("RCPT TO:"))
                    {
                        destinatarios.Add(linha.Substring(8).Trim());
                        await escritor.WriteLineAsync("250 ok");
                    }
                    else if (comando == "DATA")
                    {
                        await escritor.WriteLineAsync("354 end with <CRLF>.<CRLF>");
                        var mensagem = new StringBuilder();
                        while ((linha = await leitor.ReadLineAsync()) != null && linha != ".")
                            mensagem.AppendLine(linha.StartsWith("..") ? linha.Substring(1) : linha);
                        lock (saida)
                            saida.WriteLine("smtp: mensagem de " + remetente + " para " + string.Join(", ", destinatarios) + Environment.NewLine + Decodificar(mensagem.ToString()));
                        await escritor.WriteLineAsync("250 queued");
                    }
                    else if (comando == "QUIT")
                    {
                        await escritor.WriteLineAsync("221 bye");
                        return;
                    }
                    else
                        await escritor.WriteLineAsync("250 ok");
                }
            }
        }

        /// <summary>The message's subject and text, with their transfer encodings undone.</summary>
        public static string Decodificar(string mensagem)
        {
            var partes = mensagem.Split(new[] { "\r\n\r\n", "\n\n" }, 2, StringSplitOptions.None);
            var cabecalho = partes[0].Replace("\r\n ", " ").Replace("\n ", " ");
            var corpo = partes.Length > 1 ? partes[1] : "";
            var assunto = cabecalho.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase)) ?? "Subject:";
            assunto = System.Text.RegularExpressions.Regex.Replace(assunto, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=\s*", m =>
                m.Groups[2].Value.ToUpperInvariant() == "B"
                    ? Encoding.GetEncoding(m.Groups[1].Value).GetString(Convert.FromBase64String(m.Groups[3].Value))
                    : Encoding.GetEncoding(m.Groups[1].Value).GetString(QuotedPrintable(m.Groups[3].Value.Replace('_', ' '))));
            if (cabecalho.IndexOf("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase) >= 0)
                corpo = Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(corpo.Split('\n').Select(l => l.Trim()))));
            else if (cabecalho.IndexOf("Content-Transfer-Encoding: quoted-printable", StringComparison.OrdinalIgnoreCase) >= 0)
                corpo = Encoding.UTF8.GetString(QuotedPrintable(corpo.Replace("=\r\n", "").Replace("=\n", "")));
            return assunto + Environment.NewLine + corpo;
        }

        static byte[] QuotedPrintable(string texto)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < texto.Length; i++)
            {
                if (texto[i] == '=' && i + 2 < texto.Length + 0 && Uri.IsHexDigit(texto[i + 1]) && Uri.IsHexDigit(texto[i + 2]))
                {
                    bytes.Add(Convert.ToByte(texto.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    bytes.AddRange(Encoding.UTF8.GetBytes(texto[i].ToString()));
            }
            return bytes.ToArray();
        }
    }
}
