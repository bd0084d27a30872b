// Stands in for the network path to the outside HTTPS hosts: an HTTP CONNECT forwarder (point HTTPS_PROXY at it)
// that joins every tunnel, whatever host and port it names, to this program's own TLS port on loopback.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ServidoresExternos;

public static class EncaminhadorConnect
{
    /// <summary>Starts listening and returns the port it got (0 asks for any free one).</summary>
    public static int Iniciar(int porta, int portaTls, CancellationToken parar)
    {
        var ouvinte = new TcpListener(IPAddress.Loopback, porta);
        ouvinte.Start();
        parar.Register(ouvinte.Stop);
        _ = Task.Run(async () =>
        {
            while (!parar.IsCancellationRequested)
            {
                TcpClient cliente;
                try { cliente = await ouvinte.AcceptTcpClientAsync(parar); }
                catch { break; }
                _ = Atender(cliente, portaTls);
            }
        });
        return ((IPEndPoint)ouvinte.LocalEndpoint).Port;
    }

    private static async Task Atender(TcpClient cliente, int portaTls)
    {
        using (cliente)
        {
            try
            {
                var rede = cliente.GetStream();
                // The request head is read one byte at a time up to the blank line, so no byte of the TLS
                // handshake that follows it is taken.
                var cabecalho = new StringBuilder();
                var b = new byte[1];
                while (!cabecalho.ToString().EndsWith("\r\n\r\n"))
                {
                    if (cabecalho.Length > 8192 || await rede.ReadAsync(b) == 0) return;
                    cabecalho.Append((char)b[0]);
                }

                var linha = cabecalho.ToString().Split("\r\n")[0].Split(' ');
                if (linha.Length < 3 || linha[0] != "CONNECT")
                {
                    await rede.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nAllow: CONNECT\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                    return;
                }

                using var destino = new TcpClient();
                await destino.ConnectAsync(IPAddress.Loopback, portaTls);
                await rede.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                var tls = destino.GetStream();
                await Task.WhenAll(Copiar(rede, tls, destino.Client), Copiar(tls, rede, cliente.Client));
            }
            catch (Exception) { /* a tunnel closed by either side ends here */ }
        }
    }

    private static async Task Copiar(Stream de, Stream para, Socket socketPara)
    {
        try { await de.CopyToAsync(para); }
        catch (Exception) { }
        try { socketPara.Shutdown(SocketShutdown.Send); } catch (Exception) { }
    }
}
