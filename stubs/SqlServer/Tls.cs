// Stand-in SQL Server: TLS inside TDS. The certificate the server makes for itself at start, and the stream that carries
// the TLS handshake in TDS PRELOGIN packets and then passes the TLS records on as they are.
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStandIn;

public static class Tls
{
    /// <summary>A self-signed certificate in the server's name, made once per run.</summary>
    public static X509Certificate2 Certificate { get; } = MakeCertificate();

    private static X509Certificate2 MakeCertificate()
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={Program.ServerName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Runs the server side of the TLS handshake over the client connection, the handshake in TDS PRELOGIN packets
    /// (TLS 1.2, the version TDS 7.x clients negotiate), and gives the stream that encrypts from then on.
    /// </summary>
    public static async Task<SslStream> AcceptAsync(Stream network)
    {
        var carrier = new HandshakeStream(network);
        var ssl = new SslStream(carrier, leaveInnerStreamOpen: true);
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = Certificate,
            EnabledSslProtocols = SslProtocols.Tls12
        });
        carrier.Handshaking = false;
        return ssl;
    }

    /// <summary>
    /// While <see cref="Handshaking"/>, reads the payload of the client's TDS packets and writes each write as a TDS
    /// PRELOGIN message; afterwards reads and writes the connection as it is.
    /// </summary>
    private sealed class HandshakeStream(Stream network) : Stream
    {
        private const int PacketSize = 4096;
        private int left;

        public bool Handshaking { get; set; } = true;

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!this.Handshaking) return await network.ReadAsync(buffer, cancellationToken);
            if (this.left == 0)
            {
                byte[] header = new byte[8];
                await network.ReadExactlyAsync(header, cancellationToken);
                this.left = ((header[2] << 8) | header[3]) - 8;
            }
            int n = await network.ReadAsync(buffer[..Math.Min(buffer.Length, this.left)], cancellationToken);
            this.left -= n;
            return n;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!this.Handshaking)
            {
                await network.WriteAsync(buffer, cancellationToken);
                return;
            }
            for (int offset = 0; offset < buffer.Length; offset += PacketSize - 8)
            {
                int n = Math.Min(PacketSize - 8, buffer.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 0x12;
                packet[1] = offset + n >= buffer.Length ? (byte)1 : (byte)0;
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                buffer.Slice(offset, n).CopyTo(packet.AsMemory(8));
                await network.WriteAsync(packet, cancellationToken);
            }
        }

        public override int Read(byte[] buffer, int offset, int count) => this.ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override void Write(byte[] buffer, int offset, int count) => this.WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override void Flush() => network.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => network.FlushAsync(cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
