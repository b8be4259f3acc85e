/*
 * Declares an empty class whose parameterless constructor does nothing.
 */
namespace BraleTec
{
    public class CurveAnalysis
    {
        public CurveAnalysis()
        {
            
        }
    }
}
