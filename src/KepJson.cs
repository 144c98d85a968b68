using System;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace Talvenix.Agent
{
    // Ошибка КЭП с классификацией, чтобы в панель ушла реальная причина, а не общее "exception".
    public class KepException : Exception
    {
        /// <summary>
        /// Category of the error, sent to the panel along with the message.
        /// </summary>
        public string Kind;
        public uint Code;
        /// <summary>
        /// Code stays 0 when the error has no numeric code.
        /// </summary>
        public KepException(string kind, string message, uint code = 0) : base(message)
        {
            Kind = kind;
            Code = code;
        }
    }

    // Сведения о ключе и сертификате: кто владелец, организация, срок действия
    public class KepKeyInfo
    {
        public string Owner;
        public string Title;
        public string Org;
        public string Edrpou;     // ЄДРПОУ
        public string Drfo;
        public string IssuerCN;   // издатель (ЦСК)
        public string Serial;
        public string ValidFrom;
        public string ValidTo;
    }
}
