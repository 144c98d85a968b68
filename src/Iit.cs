/*
 * Wraps the IIT.Bridge library for three jobs: checking keys (Inspect, SelfTest), packaging a
 * report (Session.Open then Protect) and unpacking a gateway receipt (Unprotect). A key opened
 * with a password is disposed after its operation unless Remember is set. A remembered key goes
 * into the shared held dictionary under the gate lock. Its expiry is checked lazily by Take, and
 * the whole dictionary is cleared when Windows locks. Callers must dispose a key only when Open
 * reports it as not held, because held keys belong to the dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using IIT.Bridge;
using Microsoft.Win32;

namespace Talvenix.Agent
{
    /// <summary>
    /// Підпис, шифрування й квитанції через бібліотеку ІІТ (IIT.Bridge). Ключі відкриваються лише
    /// на час дії; «запамʼятаний» ключ лишається відкритим до блокування Windows, не довше 8 год.
    /// </summary>
    public static class Iit
    {
        /// <summary>Порядок накладання підписів: бухгалтер, керівник, печатка.</summary>
        public static readonly string[] SignOrder = { "accountant", "director", "seal" };
        /// <summary>
        /// Expiry is fixed when the password is entered (now plus 8 hours). Later uses of the held
        /// key do not extend it.
        /// </summary>
        public const int HoldHours = 8;

        public class RoleKey
        {
            public string Role;
            public byte[] Key;
            public string Password;   // null — узяти вже відкритий ключ
            public string Scope;
            public bool Remember;
        }

        public class Receipt
        {
            public byte[] Data;
            public bool Decrypted;
            public bool FromAuthority;
            public string Number;
        }

        class Held { public PrivateKey Key; public DateTime Until; }
        /// <summary>
        /// Keyed by HeldId. Each entry owns its PrivateKey, so every removal disposes it first.
        /// Read or change this only while holding gate.
        /// </summary>
        static readonly Dictionary<string, Held> held = new Dictionary<string, Held>();
        static readonly object gate = new object();
        /// <summary>
        /// Cached result of Status. Null means initialization has not been tried yet or was reset
        /// by ForgetStatus.
        /// </summary>
        static string status;

        /// <summary>
        /// Runs once per process. SessionSwitch is raised off the UI thread, which is why ForgetAll
        /// takes gate itself.
        /// </summary>
        static Iit()
        {
            // Блокування Windows закриває всі запамʼятані ключі.
            SystemEvents.SessionSwitch += (s, e) => { if (e.Reason == SessionSwitchReason.SessionLock) ForgetAll(); };
        }

        /// <summary>"ok" — бібліотека є й ініціалізується; "missing" — її немає; "error" — інша помилка.</summary>
        public static string Status()
        {
            lock (gate)
            {
                // The cache also keeps "missing" and "error", so a failed initialization is not
                // retried until ForgetStatus clears it.
                if (status != null) return status;
                // A missing or unloadable bridge assembly surfaces here as FileNotFoundException
                // or FileLoadException when Initialize is JIT-compiled, which happens inside this
                // try.
                try { Initialize(); status = "ok"; }
                catch (FileNotFoundException) { status = "missing"; }
                catch (FileLoadException) { status = "missing"; }
                catch (Exception) { status = "error"; }
                return status;
            }
        }

        // Окремий метод: збірку бібліотеки JIT вантажить лише тут, усередині try в Status.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Initialize() { Library.Initialize(); }

        public static void ForgetStatus() { lock (gate) status = null; }

        public static string ScopeOf(string server, long workspaceId) { return server + "|" + workspaceId; }

        static string HeldId(string scope, byte[] key)
        {
            using (var sha = SHA256.Create()) return scope + "|" + Convert.ToBase64String(sha.ComputeHash(key));
        }

        /// <summary>До котрої години ключ лишається відкритим; null — не відкритий.</summary>
        public static DateTime? HeldUntil(string scope, byte[] key)
        {
            lock (gate)
            {
                // Take can dispose an expired key and remove it, which is why it is called under
                // gate.
                var h = Take(HeldId(scope, key));
                return h != null ? h.Until : (DateTime?)null;
            }
        }

        public static void ForgetHeld(string scope, byte[] key)
        {
            lock (gate)
            {
                var id = HeldId(scope, key);
                Held h;
                // Forgetting a key that is not held, or that has already expired and been removed,
                // does nothing.
                if (held.TryGetValue(id, out h)) { h.Key.Dispose(); held.Remove(id); }
            }
        }

        static void ForgetAll()
        {
            lock (gate)
            {
                foreach (var h in held.Values) h.Key.Dispose();
                held.Clear();
            }
        }

        // Під gate: відкритий ключ або null, прострочений — закривається.
        static Held Take(string id)
        {
            Held h;
            if (!held.TryGetValue(id, out h)) return null;
            // Valid only while Until is strictly later than the local clock. From Until onward the
            // key is disposed and treated as closed.
            if (h.Until > DateTime.Now) return h;
            h.Key.Dispose();
            held.Remove(id);
            return null;
        }

        static PrivateKey OpenFile(byte[] key, string password)
        {
            try { return PrivateKey.Open(key, password); }
            catch (BridgeException e)
            {
                // Only BadPassword gets the password message; every other bridge code is reported
                // as an unreadable file. The original code is kept.
                throw new KepException("key", e.Code == BridgeException.BadPassword
                    ? "Невірний пароль ключа." : "Файл ключа не прочитано — формат не підтримується або файл пошкоджено.", e.Code);
            }
        }

        // Ключ ролі: уже відкритий (Password == null) або відкритий паролем; Remember лишає його відкритим.
        static PrivateKey Open(RoleKey rk, out bool isHeld)
        {
            var id = HeldId(rk.Scope, rk.Key);
            // isHeld tells the caller who owns the returned key. A held key must not be disposed
            // by the caller, because the dictionary still uses it.
            isHeld = true;
            if (rk.Password == null)
            {
                lock (gate)
                {
                    var h = Take(id);
                    if (h != null) return h.Key;
                }
                // Reached when the key was never remembered or its 8 hours have passed, since Take
                // has already dropped expired entries.
                throw new KepException("key", "Ключ «" + KeysForm.RoleName(rk.Role) + "» уже закрито — введіть пароль.");
            }
            var k = OpenFile(rk.Key, rk.Password);
            // Without Remember the fresh key is returned with isHeld false, so the caller must
            // dispose it.
            isHeld = rk.Remember;
            if (rk.Remember)
                lock (gate)
                {
                    // Re-entering the password for an already remembered key disposes the earlier
                    // copy and restarts the 8-hour window.
                    var old = Take(id);
                    if (old != null) old.Key.Dispose();
                    held[id] = new Held { Key = k, Until = DateTime.Now.AddHours(HoldHours) };
                }
            return k;
        }

        static void CheckValid(CertInfo c)
        {
            var now = DateTime.UtcNow;
            // Both bounds are inclusive: a certificate is accepted at exactly NotBefore or
            // NotAfter. The message shows the dates in local time.
            if (now < c.NotBefore || now > c.NotAfter)
                throw new KepException("cert", "Сертифікат ключа (" + (c.CommonName ?? "—") + ") недійсний: строк дії " +
                    c.NotBefore.ToLocalTime().ToString("dd.MM.yyyy") + " — " + c.NotAfter.ToLocalTime().ToString("dd.MM.yyyy") + ".");
        }

        static KepKeyInfo Info(PrivateKey k, byte[] key)
        {
            var c = k.Info;
            return new KepKeyInfo
            {
                Owner = c.CommonName, Title = c.Title, Org = c.Organization, Edrpou = c.Edrpou, Drfo = c.Drfo,
                IssuerCN = c.IssuerCN ?? Jks.IssuerCN(key), Serial = c.Serial,
                ValidFrom = c.NotBefore.ToString("o"), ValidTo = c.NotAfter.ToString("o"),
            };
        }

        /// <summary>Відомості сертифіката ключа. strict — сертифікат поза строком дії є помилкою.</summary>
        public static KepKeyInfo Inspect(byte[] key, string password, bool strict)
        {
            // The using block disposes the key even when the strict validity check throws.
            using (var k = OpenFile(key, password))
            {
                if (strict) CheckValid(k.Info);
                return Info(k, key);
            }
        }

        /// <summary>Відкрити ключ, підписати пробні дані й перевірити цей підпис.</summary>
        public static KepKeyInfo SelfTest(byte[] key, string password, bool strict)
        {
            using (var k = OpenFile(key, password))
            {
                if (strict) CheckValid(k.Info);
                // The timestamp makes each self-test sign different bytes.
                var sample = Encoding.UTF8.GetBytes("Talvenix Агент: перевірка ключа " + DateTime.UtcNow.ToString("o"));
                byte[] content;
                List<CertInfo> signers;
                try { signers = Signed.Verify(k.Sign(sample, null), out content); }
                catch (BridgeException e) { throw new KepException("sign", "Пробний підпис не вдався: " + e.Message, e.Code); }
                // Passes only if the verified content matches the sample byte for byte and a
                // correctly verified signer has the opened key's serial.
                if (!content.SequenceEqual(sample) || !signers.Any(s => s.Serial == k.Info.Serial))
                    throw new KepException("sign", "Пробний підпис не пройшов перевірку.");
                return Info(k, key);
            }
        }

        /// <summary>Ключі, відкриті для подання звітів одного платника.</summary>
        public sealed class Session : IDisposable
        {
            /// <summary>
            /// Role and key pairs in the order they were chosen, held keys included. own holds only
            /// the keys this session opened with a password, and only those are disposed.
            /// </summary>
            readonly List<KeyValuePair<string, PrivateKey>> keys = new List<KeyValuePair<string, PrivateKey>>();
            readonly List<PrivateKey> own = new List<PrivateKey>();

            public static Session Open(List<RoleKey> chosen, string tin)
            {
                var s = new Session();
                try
                {
                    foreach (var rk in chosen)
                    {
                        bool isHeld;
                        // The key is recorded in own and keys before the validity and taxpayer
                        // checks. A failing check therefore still reaches Dispose through the
                        // catch.
                        var k = Iit.Open(rk, out isHeld);
                        if (!isHeld) s.own.Add(k);
                        s.keys.Add(new KeyValuePair<string, PrivateKey>(rk.Role, k));
                        CheckValid(k.Info);
                        // Each key must belong to the payer: tin has to equal the certificate's
                        // EDRPOU or DRFO. For example, tin "12345678" passes with Edrpou
                        // "12345678" even when Drfo differs.
                        if (k.Info.Edrpou != tin && k.Info.Drfo != tin)
                            throw new KepException("cert", "Ключ «" + KeysForm.RoleName(rk.Role) + "» (" + (k.Info.CommonName ?? "—") +
                                ") не належить платнику " + tin + ".");
                    }
                }
                catch { s.Dispose(); throw; }
                return s;
            }

            /// <summary>
            /// Підписати всіма ключами (у порядку SignOrder), зашифрувати для сертифіката одержувача
            /// ключем печатки (інакше керівника) і додати транспортний заголовок шлюзу.
            /// </summary>
            public byte[] Protect(byte[] data, string fileName, string tin, string email, byte[] cert)
            {
                byte[] signed = null, crypt;
                try
                {
                    // Each Sign call receives the previous result, so signatures stack as
                    // accountant, then director, then seal. Several keys of one role sign in
                    // chosen order, and roles not in SignOrder never sign.
                    foreach (var role in SignOrder)
                        foreach (var k in keys.Where(x => x.Key == role)) signed = k.Value.Sign(data, signed);
                    // The encrypting key is the first seal key, otherwise the first director key.
                    var enc = keys.Where(x => x.Key == "seal").Concat(keys.Where(x => x.Key == "director")).Select(x => x.Value).FirstOrDefault();
                    // signed stays null when no chosen key has a role from SignOrder.
                    if (signed == null || enc == null) throw new KepException("sign", "Для підпису й шифрування потрібен ключ печатки чи керівника.");
                    // The signed bytes are wrapped in a UA1_SIGN block before encryption, so
                    // Unprotect finds that block after decrypting.
                    crypt = enc.Envelop(Block("UA1_SIGN", signed), cert);
                }
                catch (BridgeException e) { throw new KepException("sign", e.Message, e.Code); }
                var header = "FILENAME=" + fileName + "\r\nEDRPOU=" + tin + "\r\nRCV_EMAIL=" + email + "\r\n";
                // Output layout: a TRANSPORTABLE block holding the CRLF header in Windows-1251,
                // followed directly by a UA1_CRYPT block.
                return Block("TRANSPORTABLE", Encoding.GetEncoding(1251).GetBytes(header)).Concat(Block("UA1_CRYPT", crypt)).ToArray();
            }

            public void Dispose()
            {
                // Held keys are left open in the cache; only this session's own keys are disposed.
                foreach (var k in own) k.Dispose();
                own.Clear();
                keys.Clear();
            }
        }

        /// <summary>
        /// Зняти з квитанції шлюзу транспортний заголовок, шифрування (ключем rk) і підпис, які є,
        /// зовнішні першими.
        /// </summary>
        public static Receipt Unprotect(byte[] data, RoleKey rk)
        {
            var r = new Receipt();
            PrivateKey key = null;
            bool isHeld = true;
            try
            {
                string tag;
                byte[] body;
                int end;
                // Each pass reads the block at the start of data. TRANSPORTABLE is skipped and the
                // bytes after it are kept. UA1_CRYPT and UA1_SIGN replace data with their
                // decrypted or signed content, dropping anything after the block. The loop ends
                // when data no longer starts with a known tag, and that remainder is the receipt.
                while (ReadBlock(data, out tag, out body, out end))
                {
                    if (tag == "TRANSPORTABLE")
                    {
                        // Takes the KVT_NUM line anywhere in the header, allowing a CR before the
                        // line end. For example, "KVT_NUM=123 \r\n" gives "123".
                        var m = System.Text.RegularExpressions.Regex.Match(Encoding.GetEncoding(1251).GetString(body), @"(?m)^KVT_NUM=(.*?)\r?$");
                        if (m.Success) r.Number = m.Groups[1].Value.Trim();
                        data = data.Skip(end).ToArray();
                    }
                    else if (tag == "UA1_CRYPT")
                    {
                        // The key is opened lazily and at most once. A receipt without an
                        // encrypted block never touches rk, so a closed key causes no error then.
                        if (key == null) key = Open(rk, out isHeld);
                        data = key.Decrypt(body);
                        r.Decrypted = true;
                    }
                    else
                    {
                        var signers = Signed.Verify(body, out data);
                        // Marked as from the authority when any correctly verified signer's EDRPOU
                        // equals the ReceiptSigner of some entry in Recipient.All.
                        if (signers.Any(s => Recipient.All.Any(x => x.ReceiptSigner == s.Edrpou))) r.FromAuthority = true;
                    }
                }
            }
            // Розшифрування й перевірка підпису: дані не для цього ключа або не читаються.
            catch (BridgeException e) { throw new KepException("format", e.Message, e.Code); }
            finally { if (key != null && !isHeld) key.Dispose(); }
            // If no tagged block was found, the input is returned unchanged with Decrypted and
            // FromAuthority false.
            r.Data = data;
            return r;
        }

        static readonly string[] Tags = { "TRANSPORTABLE", "UA1_CRYPT", "UA1_SIGN" };

        // Блок: ASCII-тег, NUL, довжина (4 байти, little-endian), тіло.
        static byte[] Block(string tag, byte[] body)
        {
            var head = Encoding.ASCII.GetBytes(tag + "\0");
            // BitConverter writes the length in machine byte order, which is little-endian on x86
            // and x64. For example, Block("UA1_SIGN", 3 bytes) gives 9 tag bytes, then 03 00 00
            // 00, then the body: 16 bytes in all.
            return head.Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
        }

        static bool ReadBlock(byte[] data, out string tag, out byte[] body, out int end)
        {
            // data.Length > t.Length guarantees the tag plus its NUL byte fit before comparing.
            // Tags are tried in Tags order.
            tag = Tags.FirstOrDefault(t => data.Length > t.Length && Encoding.ASCII.GetString(data, 0, t.Length + 1) == t + "\0");
            body = null; end = 0;
            if (tag == null) return false;
            int at = tag.Length + 1;
            // A known tag without its 4-byte length throws instead of returning false, so
            // truncated input is reported as damaged.
            if (data.Length < at + 4) throw new KepException("format", "Дані пошкоджено: обірваний блок " + tag + ".");
            int len = BitConverter.ToInt32(data, at);
            // A negative length (top bit set) or a length beyond the remaining bytes is rejected
            // before copying.
            if (len < 0 || len > data.Length - at - 4) throw new KepException("format", "Дані пошкоджено: обірваний блок " + tag + ".");
            body = new byte[len];
            Buffer.BlockCopy(data, at + 4, body, 0, len);
            // end is the offset just past this block, which Unprotect uses to skip a TRANSPORTABLE
            // block.
            end = at + 4 + len;
            return true;
        }
    }
}
