using System.Runtime.CompilerServices;

namespace OAIAOKFKCGJJBIIMMGMJHGHCPDHCBFJKIIKE
{
    /// <summary>
    /// Six text fields, all null until assigned.
    /// </summary>
    class TextRecord
    {
        public string Value1;
        public string Value2;
        public string Value3;
        public string Value4;
        public string Value5;
        public string Value6;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TextRecord()
        {
            // Every new record first calls this library routine, so constructing one can fail or
            // have effects beyond setting fields.
            IFILCKNFNOFKLCOOLIGGBALHPALNNFLKFKLC.KAHLFFCLNBDHOOEMBMNJCPIJCAIPEHGLJFJF.JDCPMDPGOJLCCBAHKKIFDNEEKBEGIAEIDFEE();
        }
    }
}
