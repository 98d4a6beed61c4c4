// Stand-in for the host program's API (namespace AMSPRO): the steel design code selection of the
// stand-in host. It is not the host program.
using System;
using System.Linq;

namespace AMSPRO
{
    public partial class AMSAPI : IAMSSteelDesignApi3
    {
        public string DesignCodeId
        {
            get => SteelDesignCode;
            set
            {
                if (!SteelDesignCodes.Contains(value)) throw new ArgumentException("Design code " + value + " is not implemented.", nameof(value));
                SteelDesignCode = value;
            }
        }

        public string[] ImplementedCodeIds => SteelDesignCodes.ToArray();

        /// <summary>Designs to that code until the returned scope is disposed, which restores the previous code.</summary>
        public IDisposable UseDesignCode(string codeId)
        {
            var scope = new CodeScope(this, DesignCodeId);
            DesignCodeId = codeId;
            return scope;
        }

        private sealed class CodeScope : IDisposable
        {
            private AMSAPI host;
            private readonly string previous;

            public CodeScope(AMSAPI host, string previous) { this.host = host; this.previous = previous; }

            public void Dispose()
            {
                if (host != null) host.SteelDesignCode = previous;
                host = null;
            }
        }
    }
}
