namespace Talvenix.Agent
{
    // Ключ КЕП компанії: відомості сертифіката, роль і копія файла ключа.
    public class KepKey : KepKeyInfo
    {
        public string Role;       // director | accountant | seal
        public byte[] Key;        // байти файла ключа
        public string FileName;
        public string AddedAt;
        public string CheckedAt;

        public KepKey Copy()
        {
            var k = (KepKey)MemberwiseClone();
            k.Key = Key == null ? null : (byte[])Key.Clone();
            return k;
        }
    }
}
