/*
 * Builds the PC side of handing a key cabinet protocol document to a tablet for signing: a QR
 * image encoder, a one-time pairing listener and an authenticated, encrypted document exchange.
 * Kopplung runs first and yields a shared secret as a Base64 string through its save callback once
 * the user types the tablet's four-digit code or the tablet scanned the QR token. TabletDienst is
 * then built with that secret's bytes as `code`. It serves the PDF and accepts a single signature,
 * storing it through a callback. Both bind the same TCP port with exclusive use, so only one of
 * them can listen on an address at a time.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

[assembly: AssemblyVersion("1.0.0.0")]

public enum Warnung { Unbekannt, Normal, Gelb, Rot }

/// <summary>
/// Renders a fixed 33×33 QR symbol (version 4, byte mode, 80 data and 20 error-correction
/// codewords) into a 246-pixel bitmap.
/// </summary>
internal static class TabletQr {
	/// <summary>
	/// Multiplies in GF(256) with the reducing polynomial 285 by shift-and-XOR; e.g. Mul(128, 2)
	/// gives 256, which reduces to 256^285 = 29.
	/// </summary>
	private static int Mul(int a, int b) { int r = 0; while (b != 0) { if ((b & 1) != 0) r ^= a; b >>= 1; a = a << 1; if (a >= 256) a ^= 285; } return r; }
	private static int[] Daten(string text) {
		byte[] u = Encoding.ASCII.GetBytes(text);
		if (u.Length > 78) throw new ArgumentException("QR-Inhalt zu lang.");
		// Byte-mode header: the high nibble of d[0] is the mode, followed by an 8-bit length, so
		// every payload byte straddles two codewords.
		int[] d = new int[100]; d[0] = 0x40 | u.Length >> 4; d[1] = (u.Length & 15) << 4;
		for (int i = 0; i < u.Length; i++) { d[i + 1] |= u[i] >> 4; d[i + 2] = (u[i] & 15) << 4; }
		// The filler alternates 236 and 17 up to codeword 80.
		for (int i = u.Length + 2; i < 80; i++) d[i] = (i - u.Length) % 2 == 0 ? 236 : 17;
		// Builds the degree-20 generator polynomial as the product of (x − 2^i) for i = 0..19.
		int[] p = new int[21]; p[0] = 1; int g = 1;
		for (int i = 0; i < 20; i++) {
			for (int j = i + 1; j > 0; j--) p[j] ^= Mul(p[j - 1], g);
			g = Mul(g, 2);
		}
		int[] e = (int[])d.Clone();
		// Polynomial long division; after the loop, e[80..99] holds the remainder, which becomes
		// the error-correction codewords.
		for (int i = 0; i < 80; i++) { int c = e[i]; for (int j = 0; j <= 20; j++) e[i + j] ^= Mul(p[j], c); }
		Array.Copy(e, 80, d, 80, 20);
		return d;
	}
	/// <summary>
	/// Fills the module matrix with null as "free". Function patterns are placed first, and data
	/// goes only into cells that are still null.
	/// </summary>
	public static Bitmap Bild(string text) {
		int[] d = Daten(text);
		bool?[,] m = new bool?[33, 33];
		// Timing patterns on row and column 6. The finders drawn next overwrite their ends.
		for (int i = 0; i < 33; i++) m[6, i] = m[i, 6] = i % 2 == 0;
		Action<int,int> finder = delegate(int cx, int cy) {
			for (int x = Math.Max(0, cx - 4); x <= Math.Min(32, cx + 4); x++)
				for (int y = Math.Max(0, cy - 4); y <= Math.Min(32, cy + 4); y++) {
					int r = Math.Max(Math.Abs(x - cx), Math.Abs(y - cy));
					m[x, y] = r != 4 && r != 2;
				}
		};
		// Three finder patterns: rings at Chebyshev distance 2 and 4 are light, and the clipping
		// to 0..32 also lays the light separator.
		finder(3, 3); finder(29, 3); finder(3, 29);
		// Single alignment pattern centred at (26, 26).
		for (int dx = -2; dx <= 2; dx++) for (int dy = -2; dy <= 2; dy++) m[26 + dx, 26 + dy] = Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1;
		// Format bits come from a fixed 15-bit constant, placed in both copies around the finders.
		Func<int,bool> fmt = delegate(int i) { return (30660 & (1 << i)) != 0; };
		for (int i = 0; i < 6; i++) m[8, i] = fmt(i);
		m[8, 7] = fmt(6); m[8, 8] = fmt(7); m[7, 8] = fmt(8);
		for (int i = 9; i < 15; i++) m[14 - i, 8] = fmt(i);
		for (int i = 0; i < 8; i++) m[32 - i, 8] = fmt(i);
		for (int i = 8; i < 15; i++) m[8, 18 + i] = fmt(i);
		// Dark module beside the lower-left finder.
		m[8, 25] = true;
		int bit = 0; bool up = true;
		// Zigzag of two-column strips from the right, skipping the vertical timing column 6 and
		// alternating direction. Bits past 800 are zero.
		for (int right = 32; right > 0; right -= 2) {
			if (right == 6) right--;
			for (int k = 0; k < 33; k++) for (int o = 0; o < 2; o++) {
				int x = right - o, y = up ? 32 - k : k;
				if (m[x, y].HasValue) continue;
				bool b = bit < 800 && (d[bit / 8] & (128 >> bit % 8)) != 0;
				// The data bit is XORed with a checkerboard mask.
				m[x, y] = b ^ ((x + y) % 2 == 0);
				bit++;
			}
			up = !up;
		}
		// 33 modules plus a 4-module quiet zone per side, at 6 pixels each: (33+8)·6 = 246.
		Bitmap bild = new Bitmap(246, 246);
		using (Graphics g = Graphics.FromImage(bild)) {
			g.Clear(Color.White);
			for (int x = 0; x < 33; x++)
				for (int y = 0; y < 33; y++)
					if (m[x, y] == true) g.FillRectangle(Brushes.Black, (x + 4) * 6, (y + 4) * 6, 6, 6);
		}
		return bild;
	}
}

/// <summary>
/// Background TCP server that serves one PDF to an authenticated tablet and stores the first
/// signature it returns.
/// </summary>
internal sealed class TabletDienst : IDisposable {
	public const int Port = 47831;
	private readonly TcpListener listener;
	/// <summary>
	/// `key` is the pairing secret. `id` is the SHA-256 of the PDF and ties a signature to this
	/// exact document.
	/// </summary>
	private readonly byte[] key, pdf, id;
	private readonly Func<byte[], string> speichern;
	private readonly object sync = new object();
	private volatile bool stop;
	public volatile string Meldung = "Warte auf das Tablet. Bitte Schlüsselraum dort geöffnet lassen.";
	public volatile string Ablage;
	/// <summary>
	/// The request that produced Ablage, so a retransmission of it is answered as success again.
	/// </summary>
	private byte[] bestaetigt;
	public static byte[] Zufall(int n) { byte[] b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
	public TabletDienst(IPAddress ip, string code, byte[] dokument, Func<byte[], string> save) {
		key = Encoding.ASCII.GetBytes(code); pdf = dokument; speichern = save;
		using (SHA256 sha = SHA256.Create()) id = sha.ComputeHash(pdf);
		listener = new TcpListener(ip, Port);
		listener.ExclusiveAddressUse = true;
		listener.Start(4);
		new Thread(Lauf) { IsBackground = true }.Start();
	}
	private static byte[] Mac(byte[] k, byte[] data) { using (var h = new HMACSHA256(k)) return h.ComputeHash(data); }
	/// <summary>
	/// Loops until n bytes arrive, throwing if the peer closes early.
	/// </summary>
	private static byte[] Read(Stream s, int n) { var b = new byte[n]; int r = 0; while (r < n) { int c = s.Read(b, r, n - r); if (c == 0) throw new EndOfStreamException(); r += c; } return b; }
	private static void Write(Stream s, byte[] b) { s.Write(b, 0, b.Length); }
	private static byte[] Join(params byte[][] parts) { using (var m = new MemoryStream()) { foreach (byte[] p in parts) Write(m, p); return m.ToArray(); } }
	/// <summary>
	/// One connection at a time. Failures end only that connection. A MAC failure before anything
	/// is stored is reported as a wrong pairing code.
	/// </summary>
	private void Lauf() {
		while (!stop) {
			try {
				using (TcpClient c = listener.AcceptTcpClient()) {
					c.ReceiveTimeout = 5000;
					c.SendTimeout = 10000;
					using (NetworkStream s = c.GetStream()) Austausch(s);
				}
			} catch (Exception ex) {
				if (!stop && ex is CryptographicException && Ablage == null) Meldung = "Verbindung abgelehnt. Bitte Kopplungscode prüfen.";
			}
		}
	}
	/// <summary>
	/// Both sides contribute 32 random bytes. Per-connection subkeys are derived as HMAC(key,
	/// seed‖i): 0 decrypts the request, 1 authenticates it, 2 encrypts the reply and 3
	/// authenticates the reply.
	/// </summary>
	private void Austausch(Stream s) {
		byte[] eigen = Zufall(32);
		Write(s, eigen);
		byte[] seed = Join(eigen, Read(s, 32));
		Func<byte,byte[]> teil = delegate(byte i) { return Mac(key, Join(seed, new byte[] { i })); };
		int n = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(Read(s, 4), 0));
		// At least IV plus one AES block, whole blocks only. Otherwise the connection closes
		// without a reply.
		if (n < 32 || n > 263000 || n % 16 != 0) return;
		byte[] block = Read(s, n), mac = Read(s, 32), exp = Mac(teil(1), block);
		int diff = 0;
		// Compares all 32 bytes before deciding, so timing does not reveal where a mismatch is.
		for (int i = 0; i < 32; i++) diff |= mac[i] ^ exp[i];
		if (diff != 0) throw new CryptographicException();
		using (var aes = Aes.Create()) {
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			byte[] request;
			// The first 16 bytes of the block are the CBC IV.
			using (var d = aes.CreateDecryptor(teil(0), block.Take(16).ToArray())) request = d.TransformFinalBlock(block, 16, n - 16);
			byte[] plain;
			bool gesperrt = false;
			try {
				// The lock makes saving and Dispose exclusive. After Dispose sets stop, no further
				// save starts.
				Monitor.Enter(sync, ref gesperrt);
				if (stop) return;
				// Request [0] fetches the document: reply 1‖id‖pdf, or just [0] once a signature
				// is stored.
				if (request.Length == 1 && request[0] == 0) {
					if (Ablage == null) {
						Meldung = "Tablet verbunden. Bitte das Protokoll dort prüfen und unterschreiben.";
						plain = Join(new byte[] { 1 }, id, pdf);
					} else plain = new byte[] { 0 };
				} else {
					// A signature request is 1‖id‖signature data and must name the current
					// document's hash.
					if (request.Length <= 33 || request[0] != 1 || !request.Skip(1).Take(32).SequenceEqual(id)) throw new InvalidOperationException("Dieses Protokoll ist nicht mehr aktiv. Bitte den Stand am PC prüfen.");
					// Only the first valid signature is stored. An identical repeat is accepted,
					// and a different one is refused.
					if (Ablage == null) { Ablage = speichern(Speicher.MitUnterschrift(pdf, request.Skip(33).ToArray())); bestaetigt = request; }
					else if (!request.SequenceEqual(bestaetigt)) throw new InvalidOperationException("Eine andere Unterschrift wurde bereits gespeichert. Bitte die Historie am PC prüfen.");
					Meldung = "Gespeichert und in der Historie hinterlegt.\n" + Ablage;
					plain = new byte[] { 2 };
				}
			} catch (Exception ex) {
				// Reply code 3 carries the error text to the tablet. The PC message changes only
				// while nothing is stored.
				if (Ablage == null) Meldung = "Ablage nicht bestätigt. " + ex.Message;
				plain = Join(new byte[] { 3 }, Encoding.UTF8.GetBytes(ex.Message));
			} finally { if (gesperrt) Monitor.Exit(sync); }
			// A fresh IV for each reply. The MAC covers IV and ciphertext.
			aes.GenerateIV();
			using (var e = aes.CreateEncryptor(teil(2), aes.IV)) block = Join(aes.IV, e.TransformFinalBlock(plain, 0, plain.Length));
			Write(s, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(block.Length)));
			Write(s, block);
			Write(s, Mac(teil(3), block));
		}
	}
	/// <summary>
	/// Setting stop under the lock waits for a running save to finish. Stopping the listener ends
	/// the blocked accept.
	/// </summary>
	public void Dispose() { lock (sync) stop = true; listener.Stop(); }
}

/// <summary>
/// One pairing attempt, valid for two minutes. It accepts a tablet's secret via RSA and then waits
/// for the PIN or a scan confirmation.
/// </summary>
internal sealed class Kopplung : IDisposable {
	private readonly TcpListener server;
	private readonly byte[] token = TabletDienst.Zufall(16);
	private readonly object sync = new object();
	public volatile string Status = "Am Tablet «QR-Code scannen» wählen. Alternativ die PC-Adresse eingeben und «Code anzeigen» antippen.";
	public volatile string QR;
	public volatile bool Gescannt;
	public volatile bool Verbunden;
	private string pin, schluessel;
	private bool fertig, ok;
	/// <summary>
	/// Deadline shared by the accept loop, the PIN wait and Bestaetigen.
	/// </summary>
	private readonly DateTime ende = DateTime.UtcNow.AddMinutes(2);
	public Kopplung(IPAddress ip) {
		server = new TcpListener(ip, TabletDienst.Port);
		server.ExclusiveAddressUse = true;
		server.Start();
		new Thread(Lauf) { IsBackground = true }.Start();
	}
	public bool Bereit { get { lock (sync) return pin != null && !fertig; } }
	/// <summary>
	/// Only one guess: a wrong code ends the pairing, and the waiting thread is woken to close the
	/// connection.
	/// </summary>
	public void Bestaetigen(string eingabe, Action<string> speichern) {
		lock (sync) {
			if (fertig || pin == null || DateTime.UtcNow >= ende) throw new IOException("Bitte die Kopplung neu starten.");
			if (eingabe != pin) { Status = "Code falsch. Bitte die Kopplung neu starten."; fertig = true; Monitor.PulseAll(sync); throw new IOException(Status); }
			speichern(schluessel);
			ok = fertig = true;
			Monitor.PulseAll(sync);
		}
	}
	/// <summary>
	/// Protocol: magic int, 32-byte SHA-256 of the secret, then the server sends modulus and seed
	/// and reads 256 bytes of RSA-OAEP ciphertext. It holds the secret, optionally followed by the
	/// QR token.
	/// </summary>
	private void Lauf() {
		try {
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) {
				rsa.PersistKeyInCsp = false;
				byte[] modulus = rsa.ExportParameters(false).Modulus;
				// The QR carries address, the first 16 bytes of the modulus hash, and the token,
				// so a scanning tablet can check the key and prove it scanned.
				using (SHA256 sha = SHA256.Create()) QR = "SK2|" + ((IPEndPoint)server.LocalEndpoint).Address + "|" + Convert.ToBase64String(sha.ComputeHash(modulus), 0, 16) + "|" + Convert.ToBase64String(token);
				while (DateTime.UtcNow < ende) {
					lock (sync) if (fertig) return;
					// Polls so the loop notices the deadline and fertig.
					if (!server.Pending()) { Thread.Sleep(100); continue; }
					try {
						using (TcpClient c = server.AcceptTcpClient()) {
							c.ReceiveTimeout = 3500; c.SendTimeout = 3500;
							using (NetworkStream s = c.GetStream()) {
								BinaryReader r = new BinaryReader(s);
								// Connections without the expected magic are dropped, and the loop
								// waits for the next one.
								if (r.ReadInt32() != 0x32524B53) continue;
								byte[] keyHash = r.ReadBytes(32), seed = TabletDienst.Zufall(32);
								s.Write(modulus, 0, modulus.Length); s.Write(seed, 0, seed.Length);
								byte[] blob = rsa.Decrypt(r.ReadBytes(256), true);
								// 32 bytes: secret typed-address path. 48 bytes: secret plus token
								// from the QR.
								if (blob.Length != 32 && blob.Length != 48) continue;
								byte[] key = new byte[32]; Array.Copy(blob, key, 32);
								using (SHA256 sha = SHA256.Create()) if (!Equal(keyHash, sha.ComputeHash(key))) continue;
								if (blob.Length == 48) { byte[] t = new byte[16]; Array.Copy(blob, 32, t, 0, 16); if (!Equal(t, token)) continue; }
								using (HMACSHA256 h = new HMACSHA256(key)) {
									byte[] p = h.ComputeHash(seed);
									lock (sync) {
										if (fertig) return;
										// PIN from the first two HMAC bytes: p[0]=18, p[1]=52
										// gives 18·256+52 = 4660, shown as "4660". Both sides can
										// compute it from the seed.
										pin = ((p[0] * 256 + p[1]) % 10000).ToString("D4", CultureInfo.InvariantCulture);
										schluessel = Convert.ToBase64String(key);
										Gescannt = blob.Length == 48;
										Status = "Den vierstelligen Code vom Tablet hier eingeben und «Verbinden» wählen.";
										while (!fertig && DateTime.UtcNow < ende) Monitor.Wait(sync, 250);
										fertig = true;
										if (ok) {
											// HMAC(secret, [1]) tells the tablet the PC accepted
											// the secret.
											byte[] erfolg = h.ComputeHash(new byte[] { 1 });
											s.Write(erfolg, 0, erfolg.Length);
											Verbunden = true; Status = "Tablet verbunden. Das Fenster kann geschlossen werden.";
										} else if (DateTime.UtcNow >= ende) Status = "Zeit abgelaufen. Bitte neu starten.";
										return;
									}
								}
							}
						}
					} catch (IOException) { if (fertig) return; } catch (CryptographicException) { }
				}
				// Reached only when the deadline passes without a completed exchange.
				Status = "Zeit abgelaufen. Bitte neu starten.";
			}
		} catch (Exception ex) { Status = ex.Message; } finally { lock (sync) fertig = true; server.Stop(); }
	}
	/// <summary>
	/// Length check, then a full-length XOR accumulation without an early exit.
	/// </summary>
	private static bool Equal(byte[] a, byte[] b) { if (a.Length != b.Length) return false; int d = 0; for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i]; return d == 0; }
	/// <summary>
	/// A token match already proves the scan, so the PIN is confirmed on the user's behalf.
	/// </summary>
	public void ScanSpeichern(Action<string> speichern) { if (Gescannt) Bestaetigen(pin, speichern); }
	/// <summary>
	/// Wakes a waiting Lauf so it ends without sending success, then frees the port.
	/// </summary>
	public void Dispose() { lock (sync) { fertig = true; Monitor.PulseAll(sync); } server.Stop(); }
}
