// Stand-in for the Unity ML-Agents package (com.unity.ml-agents): no trainer and no model, so every
// decision comes from the agent's own Heuristic, as with Behavior Type "Heuristic Only".
using System.Collections.Generic;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using UnityEngine;

namespace Unity.MLAgents
{
    public class Agent : MonoBehaviour
    {
        // Behavior Parameters' continuous action count, set by the host as in Unity's Inspector.
        public int NumContinuousActions;

        bool initialized;
        float reward;
        List<float> observations = new List<float>();

        public int CompletedEpisodes { get; private set; }
        public float LastEpisodeReward { get; private set; }

        public virtual void Initialize() { }
        public virtual void OnEpisodeBegin() { }
        public virtual void CollectObservations(VectorSensor sensor) { }
        public virtual void OnActionReceived(ActionBuffers actions) { }
        public virtual void Heuristic(in ActionBuffers actionsOut) { }

        public void AddReward(float increment) => reward += increment;
        public float GetCumulativeReward() => reward;
        public IReadOnlyList<float> GetObservations() => observations;

        public void EndEpisode()
        {
            CompletedEpisodes++;
            LastEpisodeReward = reward;
            reward = 0;
            OnEpisodeBegin();
        }

        /// <summary>
        /// Initialize runs here, at the agent's first step, where ML-Agents runs it when the
        /// component is enabled.
        /// </summary>
        internal void Step()
        {
            if (!initialized)
            {
                initialized = true;
                Initialize();
                OnEpisodeBegin();
            }
            var sensor = new VectorSensor();
            CollectObservations(sensor);
            observations = sensor.observations;
            var actions = new ActionBuffers(new ActionSegment<float>(new float[NumContinuousActions]));
            Heuristic(actions);
            OnActionReceived(actions);
        }
    }

    public class Academy
    {
        public static Academy Instance { get; } = new Academy();

        // One decision step for each agent in the scene.
        public void EnvironmentStep()
        {
            // Only this call steps agents here; ML-Agents' Academy also steps itself in each
            // FixedUpdate while automatic stepping is on.
            foreach (var agent in Object.FindObjectsOfType<Agent>()) agent.Step();
        }
    }
}

namespace Unity.MLAgents.Sensors
{
    public class VectorSensor
    {
        internal readonly List<float> observations = new List<float>();

        public void AddObservation(Vector3 observation) => observations.AddRange(new[] { observation.x, observation.y, observation.z });
    }
}

namespace Unity.MLAgents.Actuators
{
    public readonly struct ActionSegment<T>
    {
        readonly T[] array;

        public ActionSegment(T[] array) => this.array = array;

        public T this[int index] { get => array[index]; set => array[index] = value; }
    }

    public readonly struct ActionBuffers
    {
        public ActionBuffers(ActionSegment<float> continuousActions) => ContinuousActions = continuousActions;

        public ActionSegment<float> ContinuousActions { get; }
    }
}
