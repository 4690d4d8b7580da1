/*
 * Trains an agent to reach a target on a plane. Each episode places the agent and the target at
 * random points in the same rectangle at height 3.5. Observations are both local positions (six
 * floats), and two continuous actions drive forward motion and turning. A Target trigger gives +10
 * and a Wall trigger gives -5; either one ends the episode so both respawn.
 */
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;

public class AgentController : Agent
{
    [SerializeField] private float moveSpeed = 5f;
    [SerializeField] private Transform target;

    private Rigidbody rb;

    public override void Initialize()
    {
        rb = GetComponent<Rigidbody>();
    }

    public override void OnEpisodeBegin()
    {
        // Reset position and velocity
        transform.localPosition = new Vector3(Random.Range(-1.5f, 8.5f), 3.5f, Random.Range(-6.8f, -3.5f));
        transform.localRotation = Quaternion.identity;
        // Zeroing velocities stops momentum from the last episode carrying into the new spawn.
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;

        // Randomize target position within specified range
        target.localPosition = new Vector3(Random.Range(-1.5f, 8.5f), 3.5f, Random.Range(-6.8f, -3.5f));
    }

    public override void CollectObservations(VectorSensor sensor)
    {
        // Observe agent's and target's positions
        sensor.AddObservation(transform.localPosition);
        sensor.AddObservation(target.localPosition);
    }

    public override void OnActionReceived(ActionBuffers actions)
    {
        // Move and rotate the agent based on the action
        float horizontal = actions.ContinuousActions[0];
        float vertical = actions.ContinuousActions[1];
        
        // Only the second action translates, along the facing direction: a value of 1 at moveSpeed
        // 5 and deltaTime 0.02 moves 0.1 units.
        rb.MovePosition(rb.position + transform.forward * vertical * moveSpeed * Time.deltaTime);
        // Turning is not scaled by time, so an action of 1 turns 5 degrees per call.
        transform.Rotate(0, horizontal * moveSpeed, 0);
    }

    public override void Heuristic(in ActionBuffers actionsOut)
    {
        // Manual control for testing, using WASD keys for horizontal and vertical movement
        var continuousActions = actionsOut.ContinuousActions;
        continuousActions[0] = Input.GetAxisRaw("Horizontal");
        continuousActions[1] = Input.GetAxisRaw("Vertical");
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.tag == "Target")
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
