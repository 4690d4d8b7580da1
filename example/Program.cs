// Does Unity's part for the scripts under src/Assets: builds the scene, holds the keys that the
// agents' Heuristic reads, and steps ML-Agents and the physics, one decision a line of input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.MLAgents;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Returns 1 after the usage text unless there is exactly one argument naming a known agent;
    /// otherwise it steps once per input line until the input ends and returns 0.
    /// </summary>
    public static int Main(string[] args)
    {
        var agent = args.Length == 1 ? BuildScene(args[0]) : null;
        if (agent == null)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- AgentController | AgentControllerPrior | AgentControllerReal");
            return 1;
        }
        var target = GameObject.FindWithTag("Target");
        // ReadLine gives null at the end of input, which ends the loop; an empty line still runs a
        // step, with no keys held.
        for (int step = 1; Console.ReadLine() is string line; step++)
        {
            // Counted before the step, so an episode that ends inside it shows up as a rise in
            // CompletedEpisodes.
            int episodes = agent.CompletedEpisodes;
            var keys = new List<KeyCode>();
            foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // TryParse also takes numbers, so IsDefined is what turns away one like 99; a bad
                // word is reported and the step still runs with the other keys.
                if (Enum.TryParse(word, out KeyCode key) && Enum.IsDefined(key)) keys.Add(key);
                else Console.WriteLine($"not a key: {word}");
            }
            Step(agent, keys.ToArray());
            // The observations are collected at the start of this step, before the action and the
            // physics, while the position is read after them, so the two can differ by one step's
            // move.
            Console.WriteLine($"step {step}: observations [{string.Join(", ", agent.GetObservations().Select(o => o.ToString("F3")))}] position {agent.transform.position} reward {agent.GetCumulativeReward()}");
            if (agent.CompletedEpisodes > episodes) Console.WriteLine($"episode {agent.CompletedEpisodes} ended: reward {agent.LastEpisodeReward}");
            // A person steering AgentController needs to know where each episode put its target.
            if (target != null && (step == 1 || agent.CompletedEpisodes > episodes)) Console.WriteLine($"target at {target.transform.position}");
        }
        var sonar = agent.GetComponent<SonarSim>();
        Console.WriteLine($"sonar readings: {string.Join(", ", sonar.GetSonarReadings().Select(r => r.ToString("F3")))}");
        agent.gameObject.SendMessage("OnDrawGizmos");
        return 0;
    }

    // The scene of the vehicle's arena: the agent's object, a target, a gate and a closed room.
    public static Agent BuildScene(string agentName)
    {
        // Empties the scene so that each call starts fresh; FindObjectsOfType returns an array, so
        // Destroy's removals don't disturb this loop.
        foreach (var gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>()) UnityEngine.Object.Destroy(gameObject);
        var body = Box("Untagged", new Vector3(4.275f, -0.313f, -2.442f), new Vector3(1, 1, 1));
        Agent agent = agentName switch
        {
            "AgentController" => body.AddComponent<AgentController>(),
            "AgentControllerPrior" => body.AddComponent<AgentControllerPrior>(),
            "AgentControllerReal" => body.AddComponent<AgentControllerReal>(),
            _ => null
        };
        if (agent == null) return null;
        // Academy's step sizes the action array from this number, so it must cover every action
        // index that the agent's scripts use.
        agent.NumContinuousActions = agent is AgentController ? 2 : 6;
        body.AddComponent<Rigidbody>();
        body.AddComponent<SonarSim>().detectionMask = ~0;
        if (agent is AgentController)
        {
            // The Inspector's hand-over of the serialized field.
            var target = Box("Target", new Vector3(3.5f, 3.5f, -5f), new Vector3(1, 1, 1));
            typeof(AgentController).GetField("target", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(agent, target.transform);
        }
        // The gate's near face, at z 0.4, is 2.842 straight ahead of the body's start at z -2.442.
        Box("Gate", new Vector3(4.275f, -0.313f, 0.5f), new Vector3(2, 2, 0.2f));
        // The walls' inner faces bound x -3 to 10, y -2 to 5.5 and z -8.5 to 3.5; the front wall's
        // face is 5.942 ahead of the start.
        Box("Wall", new Vector3(-3.5f, 1.75f, -2.5f), new Vector3(1, 9.5f, 14));
        Box("Wall", new Vector3(10.5f, 1.75f, -2.5f), new Vector3(1, 9.5f, 14));
        Box("Wall", new Vector3(3.5f, -2.5f, -2.5f), new Vector3(15, 1, 14));
        Box("Wall", new Vector3(3.5f, 6f, -2.5f), new Vector3(15, 1, 14));
        Box("Wall", new Vector3(3.5f, 1.75f, -9f), new Vector3(15, 9.5f, 1));
        Box("Wall", new Vector3(3.5f, 1.75f, 4f), new Vector3(15, 9.5f, 1));
        body.SendMessage("Start");
        return agent;
    }

    static GameObject Box(string tag, Vector3 position, Vector3 size)
    {
        var box = new GameObject { tag = tag };
        box.transform.position = position;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    // One decision step of Time.fixedDeltaTime with these keys held.
    public static void Step(Agent agent, params KeyCode[] keys)
    {
        // The held keys are replaced, not added to, so a key stays down only for the steps whose
        // line names it.
        Input.held.Clear();
        Input.held.UnionWith(keys);
        // The agent acts before physics moves the bodies, so a velocity it sets is applied in this
        // same step; Update runs last, after the move.
        Academy.Instance.EnvironmentStep();
        Physics.Simulate(Time.fixedDeltaTime);
        agent.gameObject.SendMessage("Update");
    }
}
