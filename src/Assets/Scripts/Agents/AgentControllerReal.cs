/*
 * Controls an agent flying in three dimensions that earns +10 for entering a Gate trigger and -5
 * for a Wall trigger, either one ending the episode. Each episode restores one fixed spawn pose
 * with zero velocity. Observations hold position, Euler rotation and velocities derived from the
 * change in pose since the previous observation, twelve floats in all. Six continuous actions give
 * translation along local forward, right and up, plus pitch, yaw and roll rates.
 */
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;

public class AgentControllerReal : Agent
{
    [SerializeField] private float moveSpeed = 1f;

    private Rigidbody rb;
    private Vector3 lastPosition;
    /// <summary>
    /// Pose from the last observation, used to difference velocities. It is refreshed at Initialize
    /// and OnEpisodeBegin so no jump spans two episodes.
    /// </summary>
    private Vector3 lastRotation;

    public override void Initialize()
    {
        rb = GetComponent<Rigidbody>();
        lastPosition = transform.localPosition;
        lastRotation = transform.localRotation.eulerAngles;
    }

    public override void OnEpisodeBegin()
    {
        // Reset position and velocity
        transform.localPosition = new Vector3(4.275f, -0.313f, -2.442f); // Initial position in the arena
        transform.localRotation = Quaternion.identity; // Reset initial rotation
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        lastPosition = transform.localPosition;
        lastRotation = transform.localRotation.eulerAngles;
    }

    public override void CollectObservations(VectorSensor sensor)
    {
        // Track position
        Vector3 currentPosition = transform.localPosition;
        sensor.AddObservation(currentPosition);

        // Track rotation
        Vector3 currentRotation = transform.localRotation.eulerAngles;
        sensor.AddObservation(currentRotation);

        // Calculate velocity
        Vector3 linearVelocity = (currentPosition - lastPosition) / Time.fixedDeltaTime;
        sensor.AddObservation(linearVelocity);

        // DeltaAngle wraps to the shortest signed turn, so a change from 10 to 350 degrees reads
        // as -20.
        float deltaPitch = Mathf.DeltaAngle(lastRotation.x, currentRotation.x);
        float deltaYaw = Mathf.DeltaAngle(lastRotation.y, currentRotation.y);
        float deltaRoll = Mathf.DeltaAngle(lastRotation.z, currentRotation.z);
        Vector3 angularVelocity = new Vector3(deltaPitch, deltaYaw, deltaRoll) / Time.fixedDeltaTime;
        sensor.AddObservation(angularVelocity);

        // Update last position and rotation for the next observation
        lastPosition = currentPosition;
        lastRotation = currentRotation;
    }

    public override void OnActionReceived(ActionBuffers actions)
    {
        // Move and rotate the agent based on the action
        float forwardAction = actions.ContinuousActions[0]; // Move forward/backward
        float rightAction = actions.ContinuousActions[1];   // Move left/right
        float upAction = actions.ContinuousActions[2];      // Move up/down
        float roll = actions.ContinuousActions[3];
        float pitch = actions.ContinuousActions[4];
        float yaw = actions.ContinuousActions[5];

        // Calculate movement on all three axes
        Vector3 move = (transform.forward * forwardAction + transform.right * rightAction + transform.up * upAction) * moveSpeed * Time.deltaTime;
        // At moveSpeed 1 and deltaTime 0.02, a full forward action moves 0.02 units, and the three
        // axes add as vectors.
        rb.MovePosition(rb.position + move);
        
        // Each rotation axis turns at moveSpeed times 10, here 10 degrees per second per unit
        // action. The arguments go pitch, yaw, roll, while actions 3 to 5 are roll, pitch, yaw.
        transform.Rotate(pitch * moveSpeed * 10 * Time.deltaTime, yaw * moveSpeed * 10 * Time.deltaTime, roll * moveSpeed * 10 * Time.deltaTime);
    }

    public override void Heuristic(in ActionBuffers actionsOut)
    {
        // Keys give -1, 0 or +1 per action; when both keys of a pair are held, the positive one
        // wins.
        var continuousActions = actionsOut.ContinuousActions;

        // Keyboard inputs for movement
        continuousActions[0] = Input.GetKey(KeyCode.W) ? 1.0f : Input.GetKey(KeyCode.S) ? -1.0f : 0.0f; // Move forward/backward
        continuousActions[1] = Input.GetKey(KeyCode.D) ? 1.0f : Input.GetKey(KeyCode.A) ? -1.0f : 0.0f; // Move left/right

        // Keyboard inputs for up/down movement
        continuousActions[2] = Input.GetKey(KeyCode.Space) ? 1.0f : Input.GetKey(KeyCode.LeftShift) ? -1.0f : 0.0f; // Move up/down

        // Keyboard inputs for roll, pitch, and yaw
        continuousActions[3] = Input.GetKey(KeyCode.L) ? 1.0f : Input.GetKey(KeyCode.J) ? -1.0f : 0.0f; // Roll
        continuousActions[4] = Input.GetKey(KeyCode.I) ? 1.0f : Input.GetKey(KeyCode.K) ? -1.0f : 0.0f; // Pitch
        continuousActions[5] = Input.GetKey(KeyCode.E) ? 1.0f : Input.GetKey(KeyCode.Q) ? -1.0f : 0.0f; // Yaw
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.tag == "Gate")
        {
            AddReward(10f);
            EndEpisode();
        }

        if (other.gameObject.tag == "Wall")
        {
            AddReward(-5f);
            EndEpisode();
        }
    }
}
