namespace HighSpeedDataAnalyzer
{
    class CycleData
    {
        private CylinderData[] cylinderDataArray;

        public CycleData()
        {
            cylinderDataArray = new CylinderData[4];
        }

        public void addCylinder(CylinderData cylinder)
        {
            cylinderDataArray[cylinder.firingOrder] = cylinder;
        }

        public CylinderData[] getCylinders()
        {
            return cylinderDataArray;
        }
    }
}
