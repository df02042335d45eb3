/* Hsda.h: what the ADAM library (libadam.so) hands the analysis algorithm (Analysis.c)
   for each cylinder's cycle, and the results that the algorithm gives back. */
#ifndef HSDA_H
#define HSDA_H

#define PRESSURE_ARRAY_SIZE 1440     /* -360 to 359.5 deg ATDC in 0.5 deg steps */
#define HEAT_RELEASE_ARRAY_SIZE 360  /* -90 to 89.5 deg ATDC in 0.5 deg steps */
#define ANGLE_STEP_DEG 0.5

typedef struct {
    double engineSpeed;          /* rev/min */
    double pressureManifold;     /* bar */
    double pressureShift;        /* bar, added to the measured pressure */
    double volume[PRESSURE_ARRAY_SIZE];   /* m^3 */
    double pressure[PRESSURE_ARRAY_SIZE]; /* bar */
    double displacement;         /* m^3 */
    double polytropicIndex;
} CycleInput;

typedef struct {
    double engineSpeed;          /* rev/min */
    double pressureManifold;     /* bar */
    double pressureShift;        /* bar */
    double maxPressure;          /* bar */
    double maxPressureAngle;     /* deg ATDC */
    double maxPressureRiseRate;  /* bar/deg */
    double heatRelease50;        /* J */
    double crankAngle50;         /* deg ATDC */
    double grossImep;            /* bar */
    double netImep;              /* bar */
    double pumpingLoss;          /* bar */
    double heatReleaseRate[HEAT_RELEASE_ARRAY_SIZE]; /* J/deg */
} AnalysisResult;

/* Called by the ADAM library once for each cylinder's cycle. */
void analyzeCycle(const CycleInput *input, AnalysisResult *result);

#endif
