/*
 * Carries framed messages over an ICommunicationPort after a handshake that agrees on a security
 * suite. Either begin_negotiate_client or begin_negotiate_server must run first. It drives a chain
 * of async callbacks that exchange hello frames, build the suite's nonces, key and checksum, and
 * report success or an exception through the NegotiationCompleteHandler. After negotiation, start
 * runs a single receive loop. Each incoming frame is decrypted and checked, then routed by
 * transaction id to a waiting SecureTransaction, or to the handler from begin_accept_transaction
 * for a new remote id. The loop pauses while a delivered message is still unclaimed, and send
 * writes frames synchronously under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;
using System.Xml.Linq;

using Selnenia.Crypto;
using Selnenia.Device.Util;
using Selnenia.Device.Common;
using Selnenia.Device.Port;
using Selnenia.Device.Protocol;

namespace Selnenia.Device.Connection
{
	/// <summary>
	/// This class implements secure and reliable bi-directional message transfer between peers.
	/// </summary>
	public class SecureTransport : IDisposable
	{
		private ICommunicationPort port_;

		/// <summary>
		/// Holds everything one negotiated suite needs. On the client the call order is
		/// create_client_nonce, then create_crypto and create_checksum. On the server it is
		/// create_server_nonce, authenticate, then create_crypto and create_checksum. A null crypto
		/// or checksum means that layer is skipped for each message.
		/// </summary>
		private abstract class SecuritySuite
		{
			/// <summary>
			/// Pre-shared key copied from the transport in select_cipher; the AES suite resizes it
			/// and the EC suite replaces it with bytes of the shared secret.
			/// </summary>
			public byte[] key;
			/// <summary>
			/// The nonces are sent in the server hello and the client hello done frames; each suite
			/// decides what they contain.
			/// </summary>
			public byte[] server_nonce;
			public byte[] client_nonce;
			/// <summary>
			/// CBC IVs. After each frame they are replaced by that frame's last ciphertext block,
			/// so both peers must process frames in the same order to stay in step.
			/// </summary>
			public byte[] encryptor_iv;
			public byte[] decryptor_iv;
			public SymmetricAlgorithm crypto;
			public MessageChecksum checksum;

			/// <summary>
			/// Logon fields are filled by select_cipher from the transport's properties; only the
			/// EC suite reads them.
			/// </summary>
			public string logon_name;
			public string logon_credential;
			public ILogonProvider logon_provider;

			/// <summary>
			/// Stays null for suites that do not authenticate. The EC suite sets it to true or
			/// false, and the server then sends a 4-byte logon result frame only when it is
			/// non-null.
			/// </summary>
			public bool? auth_succeeded = null;
			public abstract bool has_authentication { get; }

			public abstract void create_server_nonce();
			public abstract void create_client_nonce();
			public abstract void authenticate();
			public abstract void create_crypto();
			public abstract void create_checksum();
		}

		/// <summary>
		/// No encryption and no checksum: every method is empty, so crypto and checksum stay null
		/// and frames carry the raw message bytes.
		/// </summary>
		private class SecuritySuite_None : SecuritySuite
		{
			public override bool has_authentication => false;

			public override void create_server_nonce() { }
			public override void create_client_nonce() { }
			public override void authenticate() { }
			public override void create_crypto() { }
			public override void create_checksum() { }
		}

		/// <summary>
		/// AES-128-CBC with PKCS7 padding plus a Crc64 checksum, keyed by the pre-shared crypto
		/// key, with the starting IV taken from both nonces.
		/// </summary>
		private class SecuritySuite_AesSmall_Crc64 : SecuritySuite
		{
			public override bool has_authentication => false;

			public override void create_server_nonce()
			{
				// Both 16-byte random nonces cross the wire in clear and feed only the starting
				// IV.
				server_nonce = new byte[16];
				RandomNumberGenerator.Create().GetBytes(server_nonce);
			}
			public override void create_client_nonce()
			{
				client_nonce = new byte[16];
				RandomNumberGenerator.Create().GetBytes(client_nonce);
			}
			public override void authenticate() { }

			public override void create_crypto()
			{
				var aes = Aes.Create();
				aes.KeySize = 128;
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				this.crypto = aes;

				// Forces the key to the AES key size of 16 bytes: a 10-byte key is zero-padded to
				// 16, and a 32-byte key keeps only its first 16 bytes.
				var ks = aes.KeySize / 8;
				if (key == null) key = new byte[ks];
				else if (key.Length != ks)
				{
					var skey = new byte[ks];
					var k = Math.Min(ks, key.Length);
					for (int i = 0; i < k; ++i)
						skey[i] = key[i];
					key = skey;
				}

				// The starting IV is server_nonce XOR client_nonce over the first 16 bytes. Both
				// peers hold both nonces by this point, so they derive the same IV.
				encryptor_iv = new byte[ks];
				if (server_nonce != null)
					for (int i = 0; i < Math.Min(server_nonce.Length, ks); i++)
						encryptor_iv[i] ^= server_nonce[i];
				if (client_nonce != null)
					for (int i = 0; i < Math.Min(client_nonce.Length, ks); ++i)
						encryptor_iv[i] ^= client_nonce[i];

				// The decryptor starts from the same IV as the encryptor because each side's first
				// outgoing frame and the peer's first incoming frame use the same derived value.
				decryptor_iv = new byte[ks];
				for (int i = 0; i < ks; ++i)
					decryptor_iv[i] = encryptor_iv[i];
			}
			public override void create_checksum()
			{
				checksum = new Crc64();
			}
		}

		/// <summary>
		/// Adds only the Crc64 checksum to the empty suite, so frames are checked but not
		/// encrypted.
		/// </summary>
		private class SecuritySuite_Crc64 : SecuritySuite_None
		{
			public override void create_checksum()
			{
				this.checksum = new Crc64();
			}
		}

		/// <summary>
		/// Key agreement and logon over EcP256. The server's public key is the server nonce. The
		/// client's nonce carries an EcP256 message, its logon name and a SHA-256 proof of its
		/// credential, and the AES key comes from the shared secret.
		/// </summary>
		private class SecuritySuite_EcAuth_AesSmall_Crc64 : SecuritySuite
		{
			public override bool has_authentication => true;
			private byte[] private_key, shared_secret;

			/// <summary>
			/// Runs on the server: a random private key is kept in this object for authenticate,
			/// and only the derived public key is sent.
			/// </summary>
			public override void create_server_nonce()
			{
				this.private_key = new byte[EcP256.PrivateKeySize];
				RandomNumberGenerator.Create().GetBytes(this.private_key);

				var public_key = new byte[EcP256.PublicKeySize];
				EcP256.generate_key(private_key, public_key);
				this.server_nonce = public_key;
			}
			public override void create_client_nonce()
			{
				// The received server nonce is copied into a public-key-sized buffer, so a shorter
				// value is zero-padded and a longer one is cut off.
				var sn_pub = new byte[EcP256.PublicKeySize];
				if (server_nonce != null)
					for (int i = 0; i < sn_pub.Length && i < server_nonce.Length; ++i)
						sn_pub[i] = server_nonce[i];

				var nonce = new byte[EcP256.NonceSize];
				RandomNumberGenerator.Create().GetBytes(nonce);

				this.shared_secret = new byte[EcP256.SharedSecretSize];
				var msg = new byte[EcP256.MessageSize];
				// EcP256.encrypt fills both shared_secret, kept locally for create_crypto, and
				// msg, which goes to the server so it can derive the same secret.
				EcP256.encrypt(sn_pub, nonce, shared_secret, msg);

				// The proof is SHA-256 over server_nonce followed by the UTF-8 credential. Tying
				// it to the fresh server public key means it only matches that one negotiation.
				var hash = SHA256.Create();
				var ms1 = new MemoryStream();
				var w1 = new BinaryWriter(ms1);
				if (server_nonce != null)
					w1.Write(server_nonce);
				w1.Write(Encoding.UTF8.GetBytes(this.logon_credential ?? ""));
				w1.Flush();
				var proof = hash.ComputeHash(ms1.ToArray());

				// Client nonce layout: EcP256 message bytes, the logon name in SerializeUtil's
				// UTF-8 form, then the 32-byte proof. authenticate reads the fields back in this
				// order.
				var ms2 = new MemoryStream();
				var w2 = new BinaryWriter(ms2);
				w2.Write(msg);
				SerializeUtil.sm_write_utf8(w2, this.logon_name ?? "");
				w2.Write(proof);
				w2.Flush();

				this.client_nonce = ms2.ToArray();
			}
			/// <summary>
			/// Runs on the server after the client hello done frame. Without a logon provider, or
			/// when parsing or credential lookup fails, it records failure and leaves the shared
			/// secret unset.
			/// </summary>
			public override void authenticate()
			{
				if (this.logon_provider == null)
				{
					this.auth_succeeded = false;
					return;
				}

				var hash = SHA256.Create();

				byte[] msg, proof;
				string logon;
				try
				{
					// Splits the client nonce back into msg, logon name and proof; an IOException
					// while reading, which includes EndOfStreamException, counts as a failed
					// logon.
					var r = new BinaryReader(new MemoryStream(client_nonce, false));
					msg = r.ReadBytes(EcP256.MessageSize);
					logon = SerializeUtil.sm_read_utf8(r);
					proof = r.ReadBytes(hash.HashSize / 8);
				}
				catch (IOException)
				{
					this.auth_succeeded = false;
					return;
				}

				// The provider may return several credentials for one logon name; a null result
				// fails the logon.
				var credentials = this.logon_provider.get_credentials(logon);
				if (credentials == null)
				{
					this.auth_succeeded = false;
					return;
				}

				// Recomputes the proof for each stored credential the same way the client built it
				// and accepts on the first one that matches byte for byte.
				var ok = false;
				foreach (var credential in credentials)
				{
					var p = new MemoryStream();
					var pw = new BinaryWriter(p);
					pw.Write(server_nonce);
					pw.Write(Encoding.UTF8.GetBytes(credential));
					pw.Flush();
					var computed_proof = hash.ComputeHash(p.ToArray());

					var proof_ok = true;
					for (int j = 0; j < computed_proof.Length; ++j)
						if (computed_proof[j] != proof[j])
						{
							proof_ok = false;
							break;
						}

					if (proof_ok)
					{
						ok = true;
						break;
					}
				}
				if (!ok)
				{
					this.auth_succeeded = false;
					return;
				}
				else
				{
					// Only after a matching proof does the server decrypt msg with its private
					// key, giving the same shared secret the client holds.
					shared_secret = new byte[EcP256.SharedSecretSize];
					EcP256.decrypt(private_key, msg, shared_secret);
					this.auth_succeeded = true;
				}
			}
			/// <summary>
			/// Needs shared_secret, so on the server it is only called when authentication
			/// succeeded.
			/// </summary>
			public override void create_crypto()
			{
				var aes = Aes.Create();
				aes.KeySize = 128;
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				this.crypto = aes;

				// The AES key is the first 16 bytes of the shared secret.
				key = new byte[aes.KeySize / 8];
				for (int i = 0; i < key.Length && i < shared_secret.Length; ++i)
					key[i] = shared_secret[i];

				// Both IVs start as fresh zero-filled arrays and then advance by CBC chaining
				// frame by frame.
				encryptor_iv = new byte[aes.KeySize / 8];
				decryptor_iv = new byte[aes.KeySize / 8];
			}
			public override void create_checksum()
			{
				checksum = new Crc64();
			}
		}
		/// <summary>
		/// Ciphers
		/// </summary>
		public static readonly uint[] CipherList_SecureOnly = new uint[] { EcAuth_AesSmall_Crc64, CipherSuite_AesSmall_Crc64 };
		/// <summary>
		/// Order matters. The server picks the first entry of its own list that the client also
		/// offers, so earlier entries are preferred.
		/// </summary>
		public static readonly uint[] CipherList_All = new uint[] { EcAuth_AesSmall_Crc64, CipherSuite_AesSmall_Crc64, CipherSuite_Crc64, CipherSuite_None };
		public static readonly uint[] CipherList_PlainText = new uint[] { CipherSuite_None };

		/// <summary>
		/// Milliseconds without a new incoming frame before the connection is treated as lost; the
		/// timer is rearmed at negotiation start and each time a frame is awaited.
		/// </summary>
		public int check_alive_interval
		{
			get { return this.check_alive_interval_; }
			set { this.check_alive_interval_ = value; }
		}
		/// <summary>
		/// Default is 3 × 60 × 1000 = 180000 ms, three minutes.
		/// </summary>
		int check_alive_interval_ = 3 * 60 * 1000;

		public uint[] cipher_list
		{
			get { return this.cipher_list_; }
			set { this.cipher_list_ = value; }
		}
		uint[] cipher_list_ = CipherList_SecureOnly;

		/// <summary>
		/// The getter compares by reference, so it reports true only when cipher_list is the
		/// CipherList_All array itself, not a copy with the same ids.
		/// </summary>
		public bool allow_insecure_connection
		{
			get { return this.cipher_list == SecureTransport.CipherList_All; }
			set { this.cipher_list = value ? SecureTransport.CipherList_All : SecureTransport.CipherList_SecureOnly; }
		}
		/// <summary>
		/// The two sides take ids from separate halves, so ids each side creates never collide. The
		/// client uses 0 to 0x3FFFFFFF and the server 0x40000000 to 0x7FFFFFFF.
		/// </summary>
		const uint ClientTidBegin = 0x00000000u;
		const uint ClientTidEnd = 0x40000000u;
		const uint ServerTidBegin = 0x40000000u;
		const uint ServerTidEnd = 0x80000000u;

		/// <summary>
		/// Each handshake frame starts with one of these 32-bit values, written little-endian, so
		/// the reader can reject a frame of the wrong kind.
		/// </summary>
		const uint ClientHelloMagic = 0x48434D53u;
		const uint ServerHelloMagic = 0x48534D53u;
		const uint ClientHelloDoneMagic = 0x44434D53u;
		const uint AuthSuccessMagic = 0x4B4F5541u;
		const uint AuthFailMagic = 0x52455541u;

		/// <summary>
		/// Suite ids sent in the hellos; select_cipher maps each to its SecuritySuite subclass.
		/// </summary>
		const uint CipherSuite_None = 0x00000000u;
		const uint CipherSuite_AesSmall_Crc64 = 0x00000001u;
		const uint CipherSuite_Crc64 = 0x00000002u;

		const uint EcAuth_AesSmall_Crc64 = 0x00010001u;

		bool disposed_;
		bool disconnected_;
		bool started_;
		/// <summary>
		/// local_tid_ is the next id create_transaction hands out; it runs through the local range
		/// and wraps to the range start at the end.
		/// </summary>
		uint local_tid_begin_;
		uint local_tid_end_;
		uint local_tid_;
		/// <summary>
		/// Incoming ids in this remote range that match no known transaction open a new remote
		/// transaction; other unknown ids are dropped.
		/// </summary>
		uint remote_tid_begin_;
		uint remote_tid_end_;
		SecuritySuite security_suite_;
		/// <summary>
		/// Shared receive buffer reused by every negotiation step and by the message loop; only one
		/// transfer runs at a time. transfer_pos_ counts bytes moved so far and message_len_ holds
		/// the frame's total length.
		/// </summary>
		byte[] message_buffer_;
		int transfer_pos_;
		int message_len_;
		/// <summary>
		/// Guards the flags, the transaction table and the pending handler and message fields. send
		/// uses send_lock_ so writers never wait on receive bookkeeping.
		/// </summary>
		object monitor_ = new object();
		object send_lock_ = new object();
		/// <summary>
		/// Live transactions by id. Both local and accepted remote transactions live here until
		/// remove_transaction takes them out.
		/// </summary>
		Dictionary<uint, SecureTransaction> transactions_ = new Dictionary<uint, SecureTransaction>();
		/// <summary>
		/// At most one of these two is set: a waiting accept handler, or a new remote message
		/// parked until begin_accept_transaction claims it.
		/// </summary>
		RemoteTransactionHandler remote_transaction_handler_;
		MessageParser remote_transaction_message_;
		/// <summary>
		/// Created without a due time, so it first fires only after a negotiation or receive call
		/// arms it; expiry calls client_disconnected.
		/// </summary>
		Timer alivecheck_timer_;
		string remote_peer_type_;
		byte[] crypto_key_;


		/// <summary>
		/// Sets up the port and an idle timer only; nothing is sent or received until a negotiate
		/// call.
		/// </summary>
		public SecureTransport(ICommunicationPort port)
		{
			this.port_ = port;
			disposed_ = false;
			disconnected_ = false;
			started_ = false;
			crypto_key_ = null;
			alivecheck_timer_ = new Timer(checkalive_expired);
		}

		/// <summary>
		/// The crypto key is required only if the AES pre-shared-key suite is chosen; select_cipher
		/// throws for that suite when it is null.
		/// </summary>
		public SecureTransport(ICommunicationPort port, byte[] crypto_key)
			: this(port)
		{
			crypto_key_ = crypto_key;
		}

		public SecureTransport(Socket socket)
			: this(new NetworkCommunicationPort(socket))
		{ }

		public SecureTransport(Socket socket, byte[] crypto_key)
			: this(new NetworkCommunicationPort(socket), crypto_key)
		{ }

		public string remote_peer_type { get { return this.remote_peer_type_; } }

		public ICommunicationPort port { get { return port_; } }

		public byte[] crypto_key
		{
			get { return crypto_key_; }
			set { crypto_key_ = value; }
		}

		public string logon_name
		{
			get { return this.logon_name_; }
			set { this.logon_name_ = value; }
		}
		string logon_name_;

		public string logon_credential
		{
			get { return this.logon_credential_; }
			set { this.logon_credential_ = value; }
		}
		string logon_credential_;

		public ILogonProvider logon_provider
		{
			get { return this.logon_provider_; }
			set { this.logon_provider_ = value; }
		}
		ILogonProvider logon_provider_;


		/// <summary>
		/// Creates the suite for a negotiated id and copies the transport's key and logon settings
		/// into it. An unknown id, or the AES suite without a crypto key, throws
		/// MessageTransportException.
		/// </summary>
		void select_cipher(uint id)
		{
			switch (id)
			{
				case CipherSuite_None: security_suite_ = new SecuritySuite_None(); break;
				case CipherSuite_AesSmall_Crc64:
					if (crypto_key_ == null)
						throw new MessageTransportException("Security suite could not be negotiated : the AES suite needs a crypto key.");
					security_suite_ = new SecuritySuite_AesSmall_Crc64(); break;
				case CipherSuite_Crc64: security_suite_ = new SecuritySuite_Crc64(); break;
				case EcAuth_AesSmall_Crc64: security_suite_ = new SecuritySuite_EcAuth_AesSmall_Crc64(); break;
				default:
					throw new MessageTransportException("Security suite could not be negotiated");
			}

			security_suite_.key = crypto_key_;
			security_suite_.logon_name = this.logon_name_;
			security_suite_.logon_credential = this.logon_credential_;
			security_suite_.logon_provider = this.logon_provider_;
		}

		/// <summary>
		/// Client handshake: send client hello, read server hello, send client hello done, then for
		/// authenticating suites read a 4-byte logon result. The handler is passed as AsyncState
		/// through every callback and is always invoked once, with null on success.
		/// </summary>
		public void begin_negotiate_client(NegotiationCompleteHandler handler)
		{
			alivecheck_timer_.Change(this.check_alive_interval_, Timeout.Infinite);

			// The client allocates from the lower id range and treats the upper range as the
			// server's.
			local_tid_begin_ = ClientTidBegin;
			local_tid_end_ = ClientTidEnd;
			remote_tid_begin_ = ServerTidBegin;
			remote_tid_end_ = ServerTidEnd;
			local_tid_ = local_tid_begin_;

			// Client hello layout: magic, total length, number of suites, each suite id, then the
			// peer type string.
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			w.Write(ClientHelloMagic);
			// Zero placeholder for the total length, patched below once the frame size is known.
			w.Write(0);
			w.Write(this.cipher_list.Length);
			foreach (var c in this.cipher_list)
				w.Write(c);
			SerializeUtil.sm_write_utf8(w, "PC");

			this.message_buffer_ = ms.ToArray();
			this.message_len_ = message_buffer_.Length;
			this.transfer_pos_ = 0;
			// Stores the total frame length, header included, little-endian into bytes 4 to 7. A
			// 30-byte frame gets 30, 0, 0, 0.
			this.message_buffer_[4] = (byte)this.message_len_;
			this.message_buffer_[5] = (byte)(this.message_len_ >> 8);
			this.message_buffer_[6] = (byte)(this.message_len_ >> 16);
			this.message_buffer_[7] = (byte)(this.message_len_ >> 24);

			Logger.log_communication(true, message_buffer_, 0, message_len_);
			port_.BeginSend(message_buffer_, 0, message_len_, on_client_hello_send, handler);
		}

		/// <summary>
		/// Keeps sending until the whole hello has gone out, then reads the 8-byte header of the
		/// server hello into the reused buffer.
		/// </summary>
		void on_client_hello_send(IAsyncResult ar)
		{
			try
			{
				transfer_pos_ += port_.EndSend(ar);
				if (transfer_pos_ < message_len_)
				{
					port_.BeginSend(message_buffer_, transfer_pos_, message_len_ - transfer_pos_,
						on_client_hello_send, ar.AsyncState);
				}
				else
				{
					// The buffer here still holds the sent hello, which is at least 8 bytes long,
					// so it is normally reused as is.
					if (message_buffer_ == null || message_buffer_.Length < 8)
						message_buffer_ = new byte[8];
					transfer_pos_ = 0;
					port_.BeginReceive(message_buffer_, 0, 8,
						on_server_hello_header_received, ar.AsyncState);
				}
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		/// <summary>
		/// A zero-byte receive means the peer closed the connection. Otherwise the 8-byte header is
		/// accumulated across partial reads before the length is decoded.
		/// </summary>
		void on_server_hello_header_received(IAsyncResult ar)
		{
			try
			{
				var received = port_.EndReceive(ar);
				if (received == 0)
				{
					client_disconnected_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
					return;
				}
				transfer_pos_ += received;

				if (transfer_pos_ < 8)
				{
					port_.BeginReceive(message_buffer_, transfer_pos_, 8 - transfer_pos_,
						on_server_hello_header_received, ar.AsyncState);
				}
				else
				{
					this.message_len_ = message_buffer_[4] | (message_buffer_[5] << 8) |
													(message_buffer_[6] << 16) | (message_buffer_[7] << 24);
					// The stated length counts the 8 header bytes, so anything smaller cannot be a
					// valid frame.
					if (message_len_ < 8)
					{
						communication_error_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
						return;
					}
					continue_receive_server_hello_body((NegotiationCompleteHandler)(ar.AsyncState));
				}
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		void on_receive_server_hello_body(IAsyncResult ar)
		{
			try
			{
				var received = port_.EndReceive(ar);
				if (received == 0)
				{
					client_disconnected_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
					return;
				}
				transfer_pos_ += received;
				continue_receive_server_hello_body((NegotiationCompleteHandler)(ar.AsyncState));
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		/// <summary>
		/// Reentered after every partial read until message_len_ bytes are in the buffer;
		/// reserve_message_buffer grows it when the current one is full.
		/// </summary>
		void continue_receive_server_hello_body(NegotiationCompleteHandler handler)
		{
			if (transfer_pos_ < message_len_)
			{
				reserve_message_buffer();
				port_.BeginReceive(message_buffer_, transfer_pos_, Math.Min(message_len_, message_buffer_.Length) - transfer_pos_,
					on_receive_server_hello_body, handler);
				return;
			}

			Logger.log_communication(false, message_buffer_, 0, transfer_pos_);
			var r = new BinaryReader(new MemoryStream(message_buffer_, 0, message_len_, false));
			// A wrong magic closes negotiation with a communication error instead of parsing
			// further.
			if (r.ReadUInt32() != ServerHelloMagic)
			{
				communication_error_during_negotiation(handler);
				return;
			}
			// Skips the length field already read from the header.
			r.ReadUInt32();
			var id = r.ReadUInt32();
			// The server must choose an id the client offered. Anything else fails negotiation,
			// and the port is left open.
			if (!this.cipher_list.Contains(id))
			{
				try { handler(this, new MessageTransportException("Initial negotiation failed : none of available security suites is supported by client.")); }
				catch { }
				return;
			}
			select_cipher(id);

			// The order here is needed: select_cipher creates the suite before the server nonce is
			// stored, and create_client_nonce needs that nonce.
			security_suite_.server_nonce = SerializeUtil.sm_read_binary(r);
			this.remote_peer_type_ = SerializeUtil.sm_read_utf8(r);
			security_suite_.create_client_nonce();

			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			// Client hello done layout: magic, total length, then the client nonce as a
			// SerializeUtil binary field, empty for suites that make none.
			w.Write(ClientHelloDoneMagic);
			w.Write(0);
			SerializeUtil.sm_write_binary(w, security_suite_.client_nonce ?? new byte[0]);
			this.message_buffer_ = ms.ToArray();
			this.message_len_ = this.message_buffer_.Length;
			this.message_buffer_[4] = (byte)this.message_len_;
			this.message_buffer_[5] = (byte)(this.message_len_ >> 8);
			this.message_buffer_[6] = (byte)(this.message_len_ >> 16);
			this.message_buffer_[7] = (byte)(this.message_len_ >> 24);
			this.transfer_pos_ = 0;

			Logger.log_communication(true, message_buffer_, 0, message_len_);
			port_.BeginSend(message_buffer_, 0, message_len_,
				on_client_hello_done_send, handler);
		}

		/// <summary>
		/// The client builds its cipher and checksum only after the hello done frame is fully sent,
		/// since it now holds both nonces.
		/// </summary>
		void on_client_hello_done_send(IAsyncResult ar)
		{
			try
			{
				transfer_pos_ += port_.EndSend(ar);
				if (transfer_pos_ < message_len_)
				{
					port_.BeginSend(message_buffer_, transfer_pos_, message_len_ - transfer_pos_,
						on_client_hello_done_send, ar.AsyncState);
				}
				else
				{
					security_suite_.create_crypto();
					security_suite_.create_checksum();

					// Suites that authenticate make the server answer with a 4-byte result; for
					// the rest, negotiation is complete here.
					if (security_suite_.has_authentication)
					{
						this.message_buffer_ = new byte[4];
						this.transfer_pos_ = 0;
						port_.BeginReceive(message_buffer_, transfer_pos_, message_buffer_.Length - transfer_pos_, on_logon_response_received, ar.AsyncState);
					}
					else
					{
						try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, null); }
						catch { }
					}
				}
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		/// <summary>
		/// Accumulates the 4-byte logon result. Any value other than the success magic reports
		/// LogonFailureExcepton to the handler.
		/// </summary>
		void on_logon_response_received(IAsyncResult ar)
		{
			try
			{
				var received = port_.EndReceive(ar);
				if (received == 0)
				{
					client_disconnected_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
					return;
				}
				transfer_pos_ += received;

				if (transfer_pos_ != message_buffer_.Length)
				{
					port_.BeginReceive(message_buffer_, transfer_pos_, message_buffer_.Length - transfer_pos_,
						on_logon_response_received, ar.AsyncState);
					return;
				}

				Logger.log_communication(false, message_buffer_, 0, transfer_pos_);
				var response = message_buffer_[0] | ((uint)message_buffer_[1] << 8) |
								((uint)message_buffer_[2] << 16) | ((uint)message_buffer_[3] << 24);
				if (response == AuthSuccessMagic)
				{ try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, null); } catch { } }
				else { try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, new LogonFailureExcepton()); } catch { } }
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		/// <summary>
		/// Server handshake mirror: read client hello, choose and send server hello, read client
		/// hello done, authenticate, and for authenticating suites send the logon result.
		/// </summary>
		public void begin_negotiate_server(NegotiationCompleteHandler handler)
		{
			alivecheck_timer_.Change(this.check_alive_interval_, Timeout.Infinite);

			local_tid_begin_ = ServerTidBegin;
			local_tid_end_ = ServerTidEnd;
			remote_tid_begin_ = ClientTidBegin;
			remote_tid_end_ = ClientTidEnd;
			local_tid_ = local_tid_begin_;

			// Makes sure the buffer can hold an 8-byte header, whether or not it is already in
			// use.
			if (message_buffer_ == null || message_buffer_.Length < 8)
				message_buffer_ = new byte[8];
			transfer_pos_ = 0;
			port_.BeginReceive(message_buffer_, 0, 8,
				on_client_hello_header_received, handler);
		}

		void on_client_hello_header_received(IAsyncResult ar)
		{
			try
			{
				var received = port_.EndReceive(ar);
				if (received == 0)
				{
					client_disconnected_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
					return;
				}
				transfer_pos_ += received;

				if (transfer_pos_ < 8)
				{
					port_.BeginReceive(message_buffer_, transfer_pos_, 8 - transfer_pos_,
						on_client_hello_header_received, ar.AsyncState);
				}
				else
				{
					this.message_len_ = message_buffer_[4] | (message_buffer_[5] << 8) |
													(message_buffer_[6] << 16) | (message_buffer_[7] << 24);
					if (message_len_ < 8)
					{
						communication_error_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
						return;
					}
					continue_receive_client_hello_body((NegotiationCompleteHandler)(ar.AsyncState));
				}
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		/// <summary>
		/// When the body is complete, parses the offered suites, chooses one and builds the server
		/// hello.
		/// </summary>
		void continue_receive_client_hello_body(NegotiationCompleteHandler handler)
		{
			if (transfer_pos_ < message_len_)
			{
				reserve_message_buffer();
				port_.BeginReceive(message_buffer_, transfer_pos_, Math.Min(message_len_, message_buffer_.Length) - transfer_pos_,
					on_receive_client_hello_body, handler);
				return;
			}

			Logger.log_communication(false, message_buffer_, 0, transfer_pos_);
			var r = new BinaryReader(new MemoryStream(message_buffer_, 0, message_len_, false));
			if (r.ReadUInt32() != ClientHelloMagic)
			{
				communication_error_during_negotiation(handler);
				return;
			}
			r.ReadUInt32();
			var len = r.ReadInt32();
			// Bounds the suite count by the bytes left, at 4 bytes per id, so a bad count cannot
			// force a huge allocation. With 20 bytes left, 5 is the largest count accepted.
			if (len < 0 || len > (message_len_ - r.BaseStream.Position) / 4)
			{
				communication_error_during_negotiation(handler);
				return;
			}
			var list = new uint[len];
			for (int i = 0; i < list.Length; ++i)
				list[i] = r.ReadUInt32();

			this.remote_peer_type_ = SerializeUtil.sm_read_utf8(r);

			// Walks the server's own list first, so the server's order decides between suites both
			// sides offer.
			uint? id = null;
			foreach (var c in this.cipher_list)
				if (list.Contains(c))
				{ id = c; break; }
			if (!id.HasValue)
			{
				try { handler(this, new MessageTransportException("Initial negotiation failed : none of available security suites is supported by client.")); }
				catch { }
				return;
			}
			select_cipher(id.Value);
			// The server nonce must exist before the hello is written because it goes into the
			// frame.
			security_suite_.create_server_nonce();

			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			// Server hello layout: magic, total length, chosen suite id, server nonce as a binary
			// field, then the peer type string.
			w.Write(ServerHelloMagic);
			w.Write(0);
			w.Write(id.Value);
			SerializeUtil.sm_write_binary(w, security_suite_.server_nonce ?? new byte[0]);
			SerializeUtil.sm_write_utf8(w, "PC");
			this.message_buffer_ = ms.ToArray();
			this.message_len_ = this.message_buffer_.Length;
			this.message_buffer_[4] = (byte)this.message_len_;
			this.message_buffer_[5] = (byte)(this.message_len_ >> 8);
			this.message_buffer_[6] = (byte)(this.message_len_ >> 16);
			this.message_buffer_[7] = (byte)(this.message_len_ >> 24);
			this.transfer_pos_ = 0;

			Logger.log_communication(true, message_buffer_, 0, message_len_);
			port_.BeginSend(message_buffer_, 0, message_len_,
				on_server_hello_send, handler);
		}

		void on_receive_client_hello_body(IAsyncResult ar)
		{
			try
			{
				var received = port_.EndReceive(ar);
				if (received == 0)
				{
					client_disconnected_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
					return;
				}
				transfer_pos_ += received;
				continue_receive_client_hello_body((NegotiationCompleteHandler)(ar.AsyncState));
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		/// <summary>
		/// After the server hello is fully sent, waits for the 8-byte header of the client hello
		/// done frame.
		/// </summary>
		void on_server_hello_send(IAsyncResult ar)
		{
			try
			{
				transfer_pos_ += port_.EndSend(ar);
				if (transfer_pos_ < message_len_)
				{
					port_.BeginSend(message_buffer_, transfer_pos_, message_len_ - transfer_pos_,
						on_server_hello_send, ar.AsyncState);
				}
				else
				{
					if (message_buffer_ == null || message_buffer_.Length < 8)
						message_buffer_ = new byte[8];
					transfer_pos_ = 0;
					port_.BeginReceive(message_buffer_, 0, 8,
						on_client_hello_done_header_received, ar.AsyncState);
				}
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		/// <summary>
		/// Same header handling as the other hello headers; the length decode uses + instead of |,
		/// which gives the same result because the shifted bytes do not overlap.
		/// </summary>
		void on_client_hello_done_header_received(IAsyncResult ar)
		{
			try
			{
				var received = port_.EndReceive(ar);
				if (received == 0)
				{
					client_disconnected_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
					return;
				}
				transfer_pos_ += received;

				if (transfer_pos_ < 8)
				{
					port_.BeginReceive(message_buffer_, transfer_pos_, 8 - transfer_pos_,
						on_client_hello_done_header_received, ar.AsyncState);
				}
				else
				{
					this.message_len_ = message_buffer_[4] + (message_buffer_[5] << 8) + (message_buffer_[6] << 16) + (message_buffer_[7] << 24);
					if (message_len_ < 8)
					{
						communication_error_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
						return;
					}
					continue_receive_client_hello_done_body((NegotiationCompleteHandler)(ar.AsyncState));
				}
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		/// <summary>
		/// Once the body is in, it stores the client nonce and authenticates. Cipher and checksum
		/// are then built unless authentication explicitly failed.
		/// </summary>
		void continue_receive_client_hello_done_body(NegotiationCompleteHandler handler)
		{
			if (transfer_pos_ < message_len_)
			{
				reserve_message_buffer();
				port_.BeginReceive(message_buffer_, transfer_pos_, Math.Min(message_len_, message_buffer_.Length) - transfer_pos_,
					on_receive_client_hello_done_body, handler);
				return;
			}

			Logger.log_communication(false, message_buffer_, 0, transfer_pos_);
			var r = new BinaryReader(new MemoryStream(message_buffer_, 0, message_len_, false));
			if (r.ReadUInt32() != ClientHelloDoneMagic)
			{
				communication_error_during_negotiation(handler);
				return;
			}
			r.ReadUInt32();
			security_suite_.client_nonce = SerializeUtil.sm_read_binary(r);
			security_suite_.authenticate();
			// A null result comes from suites that do not authenticate; they still need their
			// cipher and checksum.
			if (security_suite_.auth_succeeded != false)
			{
				security_suite_.create_crypto();
				security_suite_.create_checksum();
			}

			// Only authenticating suites get a result frame; the 4-byte value is written
			// little-endian to match how the client decodes it.
			if (security_suite_.auth_succeeded != null)
			{
				this.message_buffer_ = new byte[4];
				this.transfer_pos_ = 0;
				var response = security_suite_.auth_succeeded.Value ? AuthSuccessMagic : AuthFailMagic;
				message_buffer_[0] = (byte)response;
				message_buffer_[1] = (byte)(response >> 8);
				message_buffer_[2] = (byte)(response >> 16);
				message_buffer_[3] = (byte)(response >> 24);
				port_.BeginSend(message_buffer_, transfer_pos_, message_buffer_.Length - transfer_pos_, on_send_logon_result, handler);
			}
			else
			{
				try { handler.Invoke(this, null); }
				catch { }
			}
		}

		/// <summary>
		/// A zero-byte send is treated as a disconnect. After all 4 bytes are sent, a failed logon
		/// is reported to the server's handler as LogonFailureExcepton.
		/// </summary>
		void on_send_logon_result(IAsyncResult ar)
		{
			try
			{
				var sent = port_.EndSend(ar);
				if (sent == 0)
				{
					client_disconnected_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
					return;
				}
				transfer_pos_ += sent;

				if (transfer_pos_ != message_buffer_.Length)
				{
					port_.BeginSend(message_buffer_, transfer_pos_, message_buffer_.Length - transfer_pos_, on_send_logon_result, ar.AsyncState);
					return;
				}

				if (security_suite_.auth_succeeded.Value)
				{ try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, null); } catch { } }
				else { try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, new LogonFailureExcepton()); } catch { } }
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		void on_receive_client_hello_done_body(IAsyncResult ar)
		{
			try
			{
				var received = port_.EndReceive(ar);
				if (received == 0)
				{
					client_disconnected_during_negotiation((NegotiationCompleteHandler)(ar.AsyncState));
					return;
				}
				transfer_pos_ += received;
				continue_receive_client_hello_done_body((NegotiationCompleteHandler)(ar.AsyncState));
			}
			catch (Exception x)
			{
				try { ((NegotiationCompleteHandler)(ar.AsyncState)).Invoke(this, x); }
				catch { }
			}
		}

		/// <summary>
		/// Blocking wrappers: wait until the async handshake calls back, rethrow its error, or
		/// throw IOException once the timeout in milliseconds passes.
		/// </summary>
		public void negotiate_client(int timeout)
		{
			var s = new Synchronous();
			begin_negotiate_client(s.on_complete);
			s.wait(timeout);
		}

		public void negotiate_server(int timeout)
		{
			var s = new Synchronous();
			begin_negotiate_server(s.on_complete);
			s.wait(timeout);
		}

		/// <summary>
		/// The parameterless client form waits up to 5000 ms.
		/// </summary>
		public void negotiate_client()
		{
			negotiate_client(5000);
		}

		/// <summary>
		/// Starts the receive loop once; later calls return without effect. Call it only after
		/// negotiation has completed.
		/// </summary>
		public void start()
		{
			lock (monitor_)
			{
				if (started_)
					return;
				started_ = true;
			}

			begin_receive_message();
		}

		/// <summary>
		/// Allocates the next local id and registers the transaction so replies with that id are
		/// routed to it.
		/// </summary>
		public SecureTransaction create_transaction()
		{
			var transaction = new SecureTransaction();
			uint tid;
			lock (monitor_)
			{
				if (disposed_)
					throw new ObjectDisposedException("SecureTransport");

				// Post-increment hands out the current id. When the next value reaches the range
				// end it wraps to the start, so on the client 0x3FFFFFFF is followed by 0.
				tid = local_tid_++;
				if (local_tid_ == local_tid_end_)
					local_tid_ = local_tid_begin_;

				// If a wrapped id is still in the table, Dictionary.Add throws ArgumentException
				// and no transaction is returned.
				transactions_.Add(tid, transaction);
				transaction.transport_ = this;
				transaction.tid_ = tid;
			}
			return transaction;
		}

		internal void add_transaction(SecureTransaction transaction, uint tid)
		{
			lock (monitor_)
				transactions_.Add(tid, transaction);
		}

		/// <summary>
		/// Unregisters a transaction. A message parked for it is dropped and the paused receive
		/// loop restarted; a waiting receive handler is called with a null message outside the
		/// lock.
		/// </summary>
		internal void remove_transaction(SecureTransaction transaction)
		{
			ReceiveHandler receive_handler = null;
			lock (monitor_)
			{
				if (!transactions_.Remove(transaction.tid_))
					return;
				if (transaction.received_message_ != null)
				{ transaction.received_message_ = null; begin_receive_message(); }
				if (transaction.receive_handler_ != null)
				{ receive_handler = transaction.receive_handler_; transaction.receive_handler_ = null; }
			}
			if (receive_handler != null)
			{ try { receive_handler(transaction, null); } catch { } }
		}

		/// <summary>
		/// Frame layout: a 4-byte plaintext length covering the whole frame, then the message bytes
		/// and checksum, encrypted together when the suite has a cipher.
		/// </summary>
		internal void send(MessageBuilder message)
		{
			lock (send_lock_)
			{
				var ms = new MemoryStream();
				var bw = new BinaryWriter(ms);
				// Placeholder for the length. It is written before the CryptoStream wraps the
				// stream, so it stays unencrypted.
				bw.Write((uint)0);
				Stream stream = ms;

				CryptoStream cstream = null;
				if (security_suite_.crypto != null)
				{
					cstream = new CryptoStream(stream, security_suite_.crypto.CreateEncryptor(security_suite_.key, security_suite_.encryptor_iv), CryptoStreamMode.Write);
					stream = cstream;
				}

				var b = message.get_bytes();
				stream.Write(b, 0, b.Length);
				// The checksum is computed over the plaintext message and appended before
				// encryption.
				if (security_suite_.checksum != null)
				{
					var s = security_suite_.checksum.calculate(b, 0, b.Length);
					stream.Write(s, 0, s.Length);
				}
				stream.Flush();

				// FlushFinalBlock writes the PKCS7 padding. A 28-byte message plus checksum
				// becomes 32 ciphertext bytes, and the frame length is 36.
				if (cstream != null)
					cstream.FlushFinalBlock();

				// ms.Position is the total frame size, prefix included, and it is written back
				// over the placeholder.
				var message_len = (int)ms.Position;
				ms.Seek(0, SeekOrigin.Begin);
				bw.Write(message_len);

				var buffer = ms.ToArray();
				// CBC chaining across frames: the last ciphertext block of this frame becomes the
				// IV for the next one, matching what the receiver does with its decryptor IV.
				if (security_suite_.crypto != null)
				{
					var dblk = security_suite_.crypto.BlockSize / 8;
					for (int i = 0; i < dblk; ++i)
						security_suite_.encryptor_iv[i] = buffer[buffer.Length - dblk + i];
				}

				Logger.log_communication(true, buffer, 0, buffer.Length);
				var pos = 0;
				// Sends synchronously inside the lock so frames from concurrent callers never
				// interleave on the port.
				while (pos != buffer.Length)
				{
					var ar = port_.BeginSend(buffer, pos, buffer.Length - pos, null, null);
					pos += port_.EndSend(ar);
				}
			}
		}

		/// <summary>
		/// Arms the idle timer and starts reading the next frame's 4-byte length. Call it only when
		/// no message is waiting to be claimed.
		/// </summary>
		private void begin_receive_message()
		{
			alivecheck_timer_.Change(this.check_alive_interval_, Timeout.Infinite);

			if (message_buffer_ == null || message_buffer_.Length < 4)
				message_buffer_ = new byte[4];
			transfer_pos_ = 0;
			port_.BeginReceive(message_buffer_, 0, 4,
				on_message_len_received, null);
		}

		/// <summary>
		/// Exceptions here, including ones thrown while decoding the frame, go to error_occurred,
		/// which shuts the connection.
		/// </summary>
		void on_message_len_received(IAsyncResult ar)
		{
			try
			{
				var received = port_.EndReceive(ar);
				if (received == 0)
				{
					client_disconnected();
					return;
				}

				transfer_pos_ += received;
				if (transfer_pos_ == 4)
				{
					// The length includes its own 4 bytes, so 4 means an empty body and smaller
					// values are rejected.
					message_len_ = message_buffer_[0] | (message_buffer_[1] << 8) | (message_buffer_[2] << 16) | (message_buffer_[3] << 24);
					if (message_len_ < 4)
						throw new MessageTransportException("Received length of message was too small. The minimum length of a message is 4 bytes.");

					continue_receive_message();
				}
				else
				{
					port_.BeginReceive(message_buffer_, transfer_pos_, 4 - transfer_pos_,
						on_message_len_received, null);
				}
			}
			catch (Exception x)
			{
				error_occurred(x);
			}
		}

		/// <summary>
		/// Loops through on_message_body_received until message_len_ bytes, prefix included, are in
		/// the buffer, then decodes the frame.
		/// </summary>
		void continue_receive_message()
		{
			if (transfer_pos_ < message_len_)
			{
				reserve_message_buffer();
				port_.BeginReceive(message_buffer_, transfer_pos_, Math.Min(message_len_, message_buffer_.Length) - transfer_pos_,
					on_message_body_received, null);
				return;
			}
			Logger.log_communication(false, message_buffer_, 0, transfer_pos_);
			this.on_message_received();
		}

		/// <summary>
		/// Grows the buffer only when it is full and still shorter than the frame. It doubles, with
		/// at least 4096 bytes, but never past the frame length. For a 10000-byte frame it goes 8,
		/// 4096, 8192, 10000, copying the bytes received so far each time.
		/// </summary>
		private void reserve_message_buffer()
		{
			if (message_buffer_.Length >= message_len_ || transfer_pos_ < message_buffer_.Length)
				return;
			var size = (int)Math.Min((long)message_len_, Math.Max(2L * message_buffer_.Length, 4096L));
			var new_buffer = new byte[size];
			Buffer.BlockCopy(message_buffer_, 0, new_buffer, 0, transfer_pos_);
			message_buffer_ = new_buffer;
		}

		void on_message_body_received(IAsyncResult ar)
		{
			try
			{
				var received = port_.EndReceive(ar);
				if (received == 0)
				{
					client_disconnected();
					return;
				}
				transfer_pos_ += received;
				continue_receive_message();
			}
			catch (Exception x)
			{
				error_occurred(x);
			}
		}

		/// <summary>
		/// Decrypts, checks and routes one complete frame. It either restarts the receive loop or
		/// parks the message, so exactly one of these happens for each frame.
		/// </summary>
		private void on_message_received()
		{
			int message_len = this.message_len_ - 4;
			Stream stream = new MemoryStream(message_buffer_, 4, message_len);

			if (security_suite_.crypto != null)
			{
				// CBC ciphertext must be a whole, non-zero number of blocks; with 16-byte blocks a
				// 20-byte body is rejected.
				var dblk = security_suite_.crypto.BlockSize / 8;
				if (message_len < dblk)
					throw new MessageTransportException("Received message length was smaller than block size of cryptography.");
				if (message_len % dblk != 0)
					throw new MessageTransportException("Length of received message was not a multiple of block size of cryptography.");

				stream = new CryptoStream(stream, security_suite_.crypto.CreateDecryptor(security_suite_.key, security_suite_.decryptor_iv), CryptoStreamMode.Read);
				// The decryptor for this frame is created before the IV is advanced to this
				// frame's last ciphertext block for the next frame.
				for (int i = 0; i < dblk; ++i)
					security_suite_.decryptor_iv[i] = message_buffer_[message_len_ - dblk + i];
			}
			var buffer = new byte[message_len];
			var pos = 0;
			int read;
			// Reads until the stream ends; with a cipher, pos ends at the plaintext length after
			// padding is removed.
			while ((read = stream.Read(buffer, pos, message_len - pos)) > 0)
				pos += read;

			// verify is given the plaintext with its trailing checksum, and the checksum bytes are
			// then cut from the length passed to the parser.
			if (security_suite_.checksum != null)
			{
				if (pos < security_suite_.checksum.checksum_length)
					throw new MessageTransportException("Decrypted data of received message was too short : it cannot be less than length of message checksum.");
				if (!security_suite_.checksum.verify(buffer, 0, pos))
					throw new MessageTransportException("Checksum of received message was incorrect.");
				pos -= security_suite_.checksum.checksum_length;
			}

			var message = new MessageParser(buffer, 0, pos);
			SecureTransaction transaction;
			RemoteTransactionHandler remote_transaction_handler = null;
			ReceiveHandler transaction_receive_handler = null;
			lock (monitor_)
			{
				// A known id with a waiting receiver is handed over, and the loop restarts. With
				// no receiver the message is parked, and the loop stays paused until begin_receive
				// or remove_transaction claims it.
				if (transactions_.TryGetValue(message.tid, out transaction))
				{
					if (transaction.receive_handler_ != null)
					{
						transaction_receive_handler = transaction.receive_handler_;
						transaction.receive_handler_ = null;
						begin_receive_message();
					}
					else
						transaction.received_message_ = message;
				}
				else if (message.tid >= remote_tid_begin_ && message.tid < remote_tid_end_)
				{
					// A new remote id either goes to the waiting accept handler, which is used up,
					// or is parked in remote_transaction_message_ with the loop paused.
					if (remote_transaction_handler_ != null)
					{
						transaction = new SecureTransaction();
						transactions_.Add(message.tid, transaction);
						transaction.transport_ = this;
						transaction.tid_ = message.tid;
						remote_transaction_handler = remote_transaction_handler_;
						remote_transaction_handler_ = null;
						begin_receive_message();
					}
					else
						remote_transaction_message_ = message;
				}
				else
					begin_receive_message();
			}
			// Handlers run outside the lock and after the next receive has been started, so they
			// may call back into this object.
			if (remote_transaction_handler != null)
				remote_transaction_handler(this, transaction, message);
			if (transaction_receive_handler != null)
				transaction_receive_handler(transaction, message);
		}

		/// <summary>
		/// Delivers the next new transaction opened by the peer. If one is already parked, the
		/// handler runs right away and the paused loop restarts; otherwise the handler is stored
		/// for on_message_received.
		/// </summary>
		public void begin_accept_transaction(RemoteTransactionHandler handler)
		{
			MessageParser message = null;
			SecureTransaction transaction = null;
			lock (monitor_)
			{
				if (disposed_)
					throw new ObjectDisposedException("SecureTransport");

				// After disconnection the handler is invoked asynchronously with null transaction
				// and message to signal the end.
				if (disconnected_)
				{
					handler.BeginInvoke(this, null, null, null, null);
					return;
				}

				if (remote_transaction_message_ != null)
				{
					transaction = new SecureTransaction();
					transactions_.Add(remote_transaction_message_.tid, transaction);
					transaction.transport_ = this;
					transaction.tid_ = remote_transaction_message_.tid;
					message = remote_transaction_message_;
					remote_transaction_message_ = null;
				}
				else
				{
					remote_transaction_handler_ = handler;
				}
			}
			if (message != null)
			{
				handler(this, transaction, message);
				begin_receive_message();
			}
		}

		/// <summary>
		/// Same pattern for replies on one transaction: take a parked message and resume the loop,
		/// or store the handler; a disconnected transport calls the handler with a null message.
		/// </summary>
		internal void begin_receive(SecureTransaction transaction, ReceiveHandler handler)
		{
			MessageParser message = null;
			lock (monitor_)
			{
				if (disposed_)
					throw new ObjectDisposedException("SecureTransport");

				if (disconnected_)
				{
					handler.BeginInvoke(transaction, null, null, null);
					return;
				}

				if (transaction.received_message_ != null)
				{
					message = transaction.received_message_;
					transaction.received_message_ = null;
				}
				else
				{
					transaction.receive_handler_ = handler;
				}
			}
			if (message != null)
			{
				handler(transaction, message);
				begin_receive_message();
			}
		}

		/// <summary>
		/// Marks the transport disposed and disconnected, closes the port and stops the timer.
		/// on_disconnect is raised only if no earlier path had already marked the connection
		/// closed.
		/// </summary>
		public void Dispose()
		{
			bool connected;
			lock (monitor_)
			{
				disposed_ = true;
				connected = !disconnected_;
				disconnected_ = true;
			}
			try
			{
				if (port_ != null)
				{
					port_.Close();
					port_.Dispose();
				}
				alivecheck_timer_.Dispose();

				if (connected && on_disconnect != null)
					on_disconnect(this);
			}
			catch { }
		}


		/// <summary>
		/// Runs the shutdown once: later errors or disconnects find disconnected_ set and return.
		/// on_error is raised before on_disconnect.
		/// </summary>
		private void error_occurred(Exception e)
		{
			lock (monitor_)
			{
				if (disconnected_)
					return;
				disconnected_ = true;
			}
			try
			{
				port_.Dispose();
				alivecheck_timer_.Change(-1, -1);
			}
			catch { }
			if (on_error != null) on_error(this, e);
			if (on_disconnect != null) on_disconnect(this);
		}

		/// <summary>
		/// Negotiation failures mark the transport disconnected and report to the negotiation
		/// handler instead of raising on_disconnect.
		/// </summary>
		private void client_disconnected_during_negotiation(NegotiationCompleteHandler handler)
		{
			lock (monitor_)
			{
				disconnected_ = true;
			}
			try
			{
				alivecheck_timer_.Change(-1, -1);
			}
			catch { }
			handler(this, new MessageTransportException("Client disconnected during initial negotiation."));
			try { port_.Close(); }
			catch { }
		}

		private void communication_error_during_negotiation(NegotiationCompleteHandler handler)
		{
			lock (monitor_)
			{
				disconnected_ = true;
			}
			try
			{
				port_.Close();
				alivecheck_timer_.Change(-1, -1);
			}
			catch { }
			handler(this, new MessageTransportException("Communication error during initial negotiation."));
		}

		/// <summary>
		/// Raises on_disconnect only for the first caller; later calls find disconnected_ already
		/// set.
		/// </summary>
		private void client_disconnected()
		{
			lock (monitor_)
			{
				if (disconnected_)
					return;
				disconnected_ = true;
			}
			try
			{
				port_.Close();
				alivecheck_timer_.Change(-1, -1);
			}
			catch { }
			if (on_disconnect != null) on_disconnect(this);
		}

		/// <summary>
		/// An expired idle timer is handled the same as the peer closing the connection.
		/// </summary>
		private void checkalive_expired(object state)
		{
			client_disconnected();
		}
		public event ErrorHandler on_error;
		public event DisconnectionHandler on_disconnect;

		/// <summary>
		/// One request/response exchange: sends on a new transaction and waits for one reply. A
		/// reply of the expected type is parsed by handler; any other type becomes a
		/// DeviceException. Every outcome goes to completion.
		/// </summary>
		public void handshake<T>(MessageBuilder request, uint response_type, AsyncCompletion<T> completion, ResponseHandler<T> handler)
		{
			SecureTransaction transaction;

			transaction = this.create_transaction();
			try
			{
				transaction.send(request);

				// The callback disposes the transaction first, so it is unregistered whether
				// parsing succeeds or throws.
				transaction.begin_receive((t2, response) =>
				{
					t2.Dispose();

					try
					{
						if (response.type != response_type)
						{
							completion(default(T), DeviceException.from_message(response));
							return;
						}

						var result = handler(response.reader);
						completion(result, null);
					}
					catch (Exception x)
					{
						completion(default(T), x);
					}
				});
				// Clearing the local after both calls succeed stops the finally block from
				// disposing a transaction the callback still owns; if send or begin_receive
				// throws, it is disposed there.
				transaction = null;
			}
			finally
			{
				if (transaction != null)
					transaction.Dispose();
			}
		}

		/// <summary>
		/// Turns a NegotiationCompleteHandler callback into a blocking wait with a timeout.
		/// </summary>
		private class Synchronous
		{
			object monitor_ = new object();
			bool completed_;
			Exception error_;

			public void on_complete(SecureTransport transport, Exception error)
			{
				lock (monitor_)
				{
					completed_ = true;
					error_ = error;
					Monitor.PulseAll(monitor_);
				}
			}

			public void wait(int timeout)
			{
				// The deadline is computed once from Environment.TickCount, so spurious wakeups
				// only shorten the remaining wait. A 5000 ms timeout woken after 1200 ms waits
				// about 3800 ms more.
				var timeout_time = Environment.TickCount + timeout;
				lock (monitor_)
				{
					while (!completed_)
					{
						var d = timeout_time - Environment.TickCount;
						if (d <= 0)
							throw new IOException("Device did not respond in a timely fashion.");
						Monitor.Wait(monitor_, d);
					}
				}

				// The error is rethrown after the lock is released, so failed negotiation surfaces
				// on the caller's thread.
				if (error_ != null)
					throw error_;
			}
		}
	}
}
