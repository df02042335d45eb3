/*
 * Declares a class with an empty constructor and no fields or methods.
 */
namespace HighSpeedDataAnalyzer
{
    class InCylPresAnalysis
    {
        public InCylPresAnalysis()
        {

        }
    }
}
