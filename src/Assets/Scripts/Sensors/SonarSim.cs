using UnityEngine;

/// <summary>
/// Sweeps one ray per ping across a horizontal sector and keeps a noisy distance for each step.
/// </summary>
public class SonarSim : MonoBehaviour
{
    [Header("Sonar Settings")]
    [SerializeField]
    private int stepsPerRevolution = 30; // Steps per sweep of the sector, configurable in Inspector
    public float range = 10.0f; // Maximum range the sonar will detect
    public float noiseLevel = 0.1f; // Random noise to simulate sonar noise
    /// <summary>
    /// Must be above zero. At 10, a ping fires every 0.1 s, so a 30-step sweep takes 3 s.
    /// </summary>
    public float rotationSpeed = 10f; // Pings per second

    [Header("Sector Scanning")]
    public float startAngle = -45f; // Start angle of the scan sector
    public float endAngle = 45f; // End angle of the scan sector
    public LayerMask detectionMask; // Layers the sonar can detect

    private float[] sonarReadings; // Array to store detected distances
    private int currentStep = 0;
    private float timeSinceLastStep = 0f;

    void Start()
    {
        sonarReadings = new float[stepsPerRevolution];
    }

    void Update()
    {
        // Increment timeSinceLastStep with the time elapsed since the last frame
        timeSinceLastStep += Time.deltaTime;

        // Calculate the time interval between pings based on the desired rotation speed
        float pingInterval = 1f / rotationSpeed;

        // Perform a sonar ping only after the time interval has passed
        if (timeSinceLastStep >= pingInterval)
        {
            // Any leftover time is dropped, so at most one ping fires per frame.
            timeSinceLastStep = 0f; // Reset the timer
            SimulateSonarPing();

            // Update current step, resetting at the end of the cycle
            currentStep = (currentStep + 1) % stepsPerRevolution;
        }
    }

    void SimulateSonarPing()
    {
        float angleRange = endAngle - startAngle;
        // A 90-degree sector over 30 steps gives 3 degrees per step, sampling -45 to 42; endAngle
        // itself is never cast.
        float angleStep = angleRange / stepsPerRevolution;
        float sweepAngle = startAngle + (currentStep * angleStep);
        Vector3 direction = Quaternion.Euler(0, sweepAngle, 0) * (transform.forward);

        Ray ray = new Ray(transform.position, direction);
        RaycastHit hit;

        if (Physics.Raycast(ray, out hit, range, detectionMask))
        {
            float noisyDistance = hit.distance + Random.Range(-noiseLevel, noiseLevel);
            // Noise can push a hit below zero or past range, so it is clamped to 0..range.
            sonarReadings[currentStep] = Mathf.Clamp(noisyDistance, 0, range);
        }
        else
        {
            // A miss is stored at range, minus up to noiseLevel.
            sonarReadings[currentStep] = range + Random.Range(-noiseLevel, 0); // Simulated noise on max range
        }
    }

    public float[] GetSonarReadings()
    {
        // Returns the live array, so callers see later pings overwrite it.
        return sonarReadings;
    }

    public void ResetSonar()
    {
        for (int i = 0; i < sonarReadings.Length; i++)
        {
            sonarReadings[i] = range + Random.Range(-noiseLevel, 0);
        }
        currentStep = 0;
        timeSinceLastStep = 0f;
    }

    void OnDrawGizmos()
    {
        // The array does not exist in edit mode until Start has run.
        if (sonarReadings == null) return;

        float angleRange = endAngle - startAngle;
        float angleStep = angleRange / stepsPerRevolution;

        for (int i = 0; i < stepsPerRevolution; i++)
        {
            float sweepAngle = startAngle + (i * angleStep);
            Vector3 direction = Quaternion.Euler(0, sweepAngle, 0) * (transform.forward);
            Vector3 hitPoint = transform.position + direction * sonarReadings[i];

            // currentStep already points past the last ping, so the previous index marks the most
            // recent ray.
            Gizmos.color = (i == currentStep - 1) ? Color.red : Color.cyan;
            Gizmos.DrawLine(transform.position, hitPoint);
            Gizmos.DrawSphere(hitPoint, 0.05f);
        }

        Gizmos.color = Color.green;
        Vector3 startDirection = Quaternion.Euler(0, startAngle, 0) * transform.forward * range;
        Vector3 endDirection = Quaternion.Euler(0, endAngle, 0) * transform.forward * range;
        Gizmos.DrawLine(transform.position, transform.position + startDirection);
        Gizmos.DrawLine(transform.position, transform.position + endDirection);
    }
}
