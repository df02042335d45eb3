/* Analysis.c: the combustion analysis of one cylinder's cycle. Replace it with Update Algorithm. */
#include "Hsda.h"

void analyzeCycle(const CycleInput *input, AnalysisResult *result)
{
    const double *p = input->pressure;
    const double *v = input->volume;
    double gross = 0.0, net = 0.0, heat = 0.0, totalHeat = 0.0;
    int i, maxIndex = 0;

    result->engineSpeed = input->engineSpeed;
    result->pressureManifold = input->pressureManifold;
    result->pressureShift = input->pressureShift;
    result->maxPressureRiseRate = 0.0;

    for (i = 1; i < PRESSURE_ARRAY_SIZE; i++) {
        double work = (p[i] + p[i - 1]) / 2.0 * (v[i] - v[i - 1]);
        double rise = (p[i] - p[i - 1]) / ANGLE_STEP_DEG;
        if (p[i] > p[maxIndex]) {
            maxIndex = i;
        }
        if (rise > result->maxPressureRiseRate) {
            result->maxPressureRiseRate = rise;
        }
        net += work;
        if (i > PRESSURE_ARRAY_SIZE / 4 && i <= 3 * PRESSURE_ARRAY_SIZE / 4) {
            gross += work;
        }
    }
    result->maxPressure = p[maxIndex];
    result->maxPressureAngle = -360.0 + maxIndex * ANGLE_STEP_DEG;
    result->grossImep = gross / input->displacement;
    result->netImep = net / input->displacement;
    result->pumpingLoss = (gross - net) / input->displacement;

    /* Heat release rate from the first law, in J/deg (pressure in Pa) */
    for (i = 0; i < HEAT_RELEASE_ARRAY_SIZE; i++) {
        int j = i + 3 * PRESSURE_ARRAY_SIZE / 8;
        double n = input->polytropicIndex;
        double dq = (n / (n - 1.0) * p[j] * (v[j + 1] - v[j]) + 1.0 / (n - 1.0) * v[j] * (p[j + 1] - p[j])) * 1e5;
        result->heatReleaseRate[i] = dq / ANGLE_STEP_DEG;
        totalHeat += dq;
    }
    result->heatRelease50 = totalHeat / 2.0;
    result->crankAngle50 = 0.0;
    for (i = 0; i < HEAT_RELEASE_ARRAY_SIZE; i++) {
        heat += result->heatReleaseRate[i] * ANGLE_STEP_DEG;
        if (heat >= result->heatRelease50) {
            result->crankAngle50 = -90.0 + i * ANGLE_STEP_DEG;
            break;
        }
    }
}
