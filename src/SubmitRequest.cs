/*
 * Carries a model name, record ids and a package flag sent to /submit, and exposes a model name
 * pattern and a batch cap.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Talvenix.Agent
{
    // Що агент шле на /submit.
    public class SubmitRequest
    {
        /// <summary>
        /// A letter followed by up to 63 letters, digits or underscores.
        /// </summary>
        public static readonly Regex ModelRe = new Regex("^[A-Za-z][A-Za-z0-9_]{0,63}$");

        public const int MaxBatch = 50;

        public string ModelName;

        public List<long> Ids;

        public bool Package;

        /// <summary>
        /// More than one id counts as a batch, and null, empty or single-id lists do not.
        /// </summary>
        public bool Batch { get { return Ids != null && Ids.Count > 1; } }
    }
}
