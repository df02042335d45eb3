/*
 * Pairs a named numeric value with an integer index. All three fields are set once by the
 * constructor and left public.
 */
namespace HighSpeedDataAnalyzer
{
    class CalItem
    {
        public int calIndex;

        public string name;
        public double value;

        public CalItem(int calIndex, string name, double value)
        {
            this.calIndex = calIndex;
            this.name = name;
            this.value = value;
        }
    }
}
