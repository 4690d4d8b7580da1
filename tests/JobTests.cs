/*
 * Builds the host's arena with Program.BuildScene, steps it with Program.Step or with Academy
 * directly, and checks the three agent scripts and the sonar against numbers worked out from that
 * arena. Each test starts from a fresh BuildScene, and the constructor empties the held keys,
 * which BuildScene leaves alone. The distances come from the start at z -2.442: the gate's near
 * face is 2.842 ahead and the front wall's 5.942.
 */
using System;
using System.IO;
using System.Linq;
using Unity.MLAgents;
using UnityEngine;
using Xunit;

// The tests share the stand-in's one scene, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    /// <summary>
    /// BuildScene's body position, to which the Prior and Real agents must return on a reset.
    /// </summary>
    static readonly Vector3 start = new Vector3(4.275f, -0.313f, -2.442f);

    // No key stays held from the test before.
    public JobTests() => Input.held.Clear();

    /// <summary>
    /// The Prior counts fit a speed of 3, or 0.06 a step. The body's box first overlaps the gate's
    /// past z -0.1, which is 2.342 ahead, on step 40. It first overlaps the back wall's below z -8,
    /// which is 5.558 behind, on step 93.
    /// </summary>
    [Theory]
    [InlineData("AgentControllerPrior", KeyCode.W, 10f, 40)]
    [InlineData("AgentControllerPrior", KeyCode.S, -5f, 93)]
    [InlineData("AgentControllerReal", KeyCode.W, 10f, 118)]
    public void VehicleEndsAnEpisodeAtTheGateOrAWallAndStartsAgain(string agentName, KeyCode key, float reward, int steps)
    {
        var agent = Program.BuildScene(agentName);
        int step = 0;
        for (; agent.CompletedEpisodes == 0 && step < 200; step++) Program.Step(agent, key);
        Assert.Equal(steps, step);
        Assert.Equal(reward, agent.LastEpisodeReward);
        Assert.Equal(0, agent.GetCumulativeReward());
        Assert.Equal(start, agent.transform.position);
        Assert.Equal(Quaternion.identity, agent.transform.rotation);
        // The new episode's first velocities start from the reset, not from where the last one ended.
        Program.Step(agent, key);
        Assert.All(agent.GetObservations().Skip(6), rate => Assert.Equal(0, rate));
    }

    /// <summary>
    /// Observations 6 to 11 hold one velocity or turn rate for each key pair, 3 for moves and 30
    /// for turns, and each key may change only its own.
    /// </summary>
    [Theory]
    [InlineData(KeyCode.W, 8, 3)]
    [InlineData(KeyCode.S, 8, -3)]
    [InlineData(KeyCode.D, 6, 3)]
    [InlineData(KeyCode.A, 6, -3)]
    [InlineData(KeyCode.Space, 7, 3)]
    [InlineData(KeyCode.LeftShift, 7, -3)]
    [InlineData(KeyCode.I, 9, 30)]
    [InlineData(KeyCode.K, 9, -30)]
    [InlineData(KeyCode.E, 10, 30)]
    [InlineData(KeyCode.Q, 10, -30)]
    [InlineData(KeyCode.L, 11, 30)]
    [InlineData(KeyCode.J, 11, -30)]
    public void EachKeyDrivesItsOwnVelocityOrRateObservation(KeyCode key, int observation, float rate)
    {
        var agent = Program.BuildScene("AgentControllerPrior");
        // The first step's observations are collected before its action, so the position is still
        // the start; the velocity shows after the second step.
        Program.Step(agent, key);
        var observations = agent.GetObservations();
        Assert.Equal(start, new Vector3(observations[0], observations[1], observations[2]));
        Program.Step(agent, key);
        observations = agent.GetObservations();
        Assert.Equal(12, observations.Count);
        for (int i = 6; i < 12; i++) Assert.Equal(i == observation ? rate : 0, observations[i], 2);
    }

    [Fact]
    public void AgentControllerSpawnsObservesItsAndTheTargetsPositionsMovesAndTurns()
    {
        var agent = Program.BuildScene("AgentController");
        var target = GameObject.FindWithTag("Target").transform;
        // A bare EnvironmentStep runs Initialize and OnEpisodeBegin with no physics step, so the
        // spawned positions are read before any collision could reset them.
        Academy.Instance.EnvironmentStep();
        foreach (var spawned in new[] { agent.transform.position, target.position })
        {
            Assert.InRange(spawned.x, -1.5f, 8.5f);
            Assert.Equal(3.5f, spawned.y);
            Assert.InRange(spawned.z, -6.8f, -3.5f);
        }
        var position = agent.transform.position;
        Assert.Equal(new[] { position.x, position.y, position.z, target.position.x, target.position.y, target.position.z }, agent.GetObservations());
        target.position = new Vector3(0, 0, 100); // out of the way
        Program.Step(agent, KeyCode.W);
        // W moves 5 units a second, which is 0.1 in a step of 0.02, and D turns the yaw by 5
        // degrees in one step.
        Assert.Equal(position.z + 5 * Time.deltaTime, agent.transform.position.z, 4);
        Program.Step(agent, KeyCode.D);
        Assert.Equal(5, agent.transform.rotation.eulerAngles.y, 3);
    }

    [Fact]
    public void AgentControllerEndsAnEpisodeAtTheTargetOrAWall()
    {
        var agent = Program.BuildScene("AgentController");
        Academy.Instance.EnvironmentStep();
        // With the target on the agent, the next physics step enters their overlap, which ends the
        // episode with +10 and a reset rotation.
        GameObject.FindWithTag("Target").transform.position = agent.transform.position;
        Program.Step(agent);
        Assert.Equal((1, 10f, Quaternion.identity), (agent.CompletedEpisodes, agent.LastEpisodeReward, agent.transform.rotation));
        agent.transform.position = new Vector3(3.5f, 3.5f, -8.5f); // into the back wall
        Program.Step(agent);
        // The reset clears the -5 from the running sum and respawns the body inside the spawn band
        // on z.
        Assert.Equal((2, -5f, 0f), (agent.CompletedEpisodes, agent.LastEpisodeReward, agent.GetCumulativeReward()));
        Assert.InRange(agent.transform.position.z, -6.8f, -3.5f);
    }

    static SonarSim Sonar(Agent agent, float rotationSpeed)
    {
        var sonar = agent.GetComponent<SonarSim>();
        sonar.noiseLevel = 0;
        sonar.rotationSpeed = rotationSpeed;
        return sonar;
    }

    [Fact]
    public void SonarPingsAcrossTheSectorAtItsRate()
    {
        var agent = Program.BuildScene("AgentControllerPrior");
        // The array is kept and read after later steps, so the test relies on the pings filling it
        // in place.
        var readings = Sonar(agent, 25).GetSonarReadings(); // one ping each two steps of 0.02 s
        Program.Step(agent);
        Assert.Equal(0, readings[0]);
        Program.Step(agent);
        // The first ray, at -45 degrees, meets the front wall 5.942 ahead.
        Assert.Equal(5.942f * MathF.Sqrt(2), readings[0], 3);
        Assert.Equal(0, readings[1]);
        for (int step = 2; step < 32; step++) Program.Step(agent);
        // The sixteenth, straight ahead, meets the gate before the wall behind it.
        Assert.Equal(2.842f, readings[15], 3);
    }

    [Fact]
    public void SonarReadsRangeBeyondItSkipsLayersOutsideItsMaskAndResets()
    {
        var agent = Program.BuildScene("AgentControllerPrior");
        var sonar = Sonar(agent, 50);
        var readings = sonar.GetSonarReadings();
        // A sector of zero width points every ping straight ahead, and a range of 2 falls short of
        // the gate at 2.842, so the reading is the range.
        sonar.startAngle = sonar.endAngle = 0;
        sonar.range = 2;
        Program.Step(agent);
        Assert.Equal(2, readings[0]);
        sonar.range = 10;
        // Layer 5 is outside mask 1, which holds only layer 0, so the ray passes the gate and
        // reaches the front wall at 5.942.
        GameObject.FindWithTag("Gate").layer = 5;
        sonar.detectionMask = 1;
        Program.Step(agent);
        Assert.Equal(5.942f, readings[1], 3);
        // The reset fills every reading with the range, 10, and the next ping writes the first
        // slot again.
        sonar.ResetSonar();
        Assert.All(readings, reading => Assert.Equal(10, reading));
        sonar.detectionMask = ~0;
        Program.Step(agent);
        Assert.Equal(2.842f, readings[0], 3);
    }

    [Fact]
    public void SonarGizmosDrawEachStepAndTheSectorEdges()
    {
        var agent = Program.BuildScene("AgentControllerPrior");
        var console = Console.Out;
        var drawn = new StringWriter();
        // Console output is captured while the gizmos print, then put back before any assertion
        // runs.
        Console.SetOut(drawn);
        agent.gameObject.SendMessage("OnDrawGizmos");
        Console.SetOut(console);
        var lines = drawn.ToString().Split('\n');
        Assert.Equal(32, lines.Count(line => line.Contains(" line ")));
        Assert.Equal(30, lines.Count(line => line.Contains(" sphere ")));
        Assert.Equal(2, lines.Count(line => line.Contains($"{Color.green} line ")));
    }
}
