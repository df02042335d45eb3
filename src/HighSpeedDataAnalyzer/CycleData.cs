/*
 * Groups the cylinders of one engine cycle in a fixed-size array indexed by firing order.
 * getCylinders therefore returns them in firing order, whatever order they were added in.
 */
namespace HighSpeedDataAnalyzer
{
    class CycleData
    {
        private CylinderData[] cylinderDataArray;

        public CycleData()
        {
            cylinderDataArray = new CylinderData[TcpClient.NUMBER_OF_CYLINDERS];
        }

        public void addCylinder(CylinderData cylinder)
        {
            // A firingOrder at or beyond the array length throws, and a repeated one replaces the
            // earlier cylinder; slots never filled stay null.
            cylinderDataArray[cylinder.firingOrder] = cylinder;
        }

        public CylinderData[] getCylinders()
        {
            return cylinderDataArray;
        }
    }
}
