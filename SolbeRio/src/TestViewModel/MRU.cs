// Polynomial orders the linear fits name (MRU.Polynomial.ORD_LINEAR): a straight line y = a + bx has two terms.
namespace SolbeRio.TestViewModel
{
    public static class MRU
    {
        public enum Polynomial
        {
            ORD_LINEAR = 2,
        }
    }
}
