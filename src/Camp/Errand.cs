/*
 * Packs an errand into one int as Kind * 1000 + Param, so Param must stay within 0 to 999. A code
 * of 0 or below decodes to the default errand.
 */
namespace ImmaculateCovenant.Camp
{
    // An errand packed into one number: kind * 1000 + parameter.
    internal readonly struct Errand
    {
        public readonly ErrandKind Kind;
        public readonly int Param;

        public Errand(ErrandKind kind, int param)
        {
            Kind = kind;
            Param = param;
        }

        public int Code
        {
            get { return (int)Kind * 1000 + Param; }
        }

        public static Errand From(int code)
        {
            // For example, code 3042 gives kind 3 and param 42.
            return code > 0 ? new Errand((ErrandKind)(code / 1000), code % 1000) : default(Errand);
        }

        public bool IsNone
        {
            get { return Kind == ErrandKind.None; }
        }
    }
}
