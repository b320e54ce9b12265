/*
 * Plays the landing burst from a fixed pool of item clones. The constructor sizes the pool for a
 * number of simultaneous bursts, six shards each. Build fills the pool once and must run before
 * Land. Land claims the first free burst slot, records origin and start time, and gives each shard
 * a velocity and random rotation. Tick moves every running shard along its throw, shrinks it, and
 * frees the slot once the burst time has passed.
 */
using System;
using UnityEngine;

namespace AskaBloodRain;

// The red effect where a drop lands: clones of the spawned item that leap outward round a ring,
// fall under gravity and shrink away. The burst is a short local animation.
internal sealed class Shatter
{
    /// <summary>
    /// Shards of burst b occupy the flat array indices b*6 to b*6+5.
    /// </summary>
    internal const int ShardsPerBurst = 6;
    internal const float BurstSeconds = 0.5f;
    private const float ShardScale = 0.36f;
    private const float MinOutSpeed = 1.8f, MaxOutSpeed = 3.6f;
    private const float MinUpSpeed = 3f, MaxUpSpeed = 4.2f;
    private const float Gravity = 9.81f;

    private readonly System.Random _random;
    private readonly GameObject[] _shardObjects;
    private readonly Transform[] _shards;
    private readonly Vector3[] _velocities;
    private readonly Vector3[] _origins;
    private readonly float[] _startedAt;
    private readonly bool[] _bursting;
    /// <summary>
    /// Full shard scale, set by Build; shards shrink from this to zero.
    /// </summary>
    private Vector3 _scale;
    /// <summary>
    /// Count of running bursts, raised in Land and lowered in Tick.
    /// </summary>
    private int _active;

    internal Shatter(System.Random random, int bursts)
    {
        _random = random;
        _shardObjects = new GameObject[bursts * ShardsPerBurst];
        _shards = new Transform[bursts * ShardsPerBurst];
        _velocities = new Vector3[bursts * ShardsPerBurst];
        _origins = new Vector3[bursts];
        _startedAt = new float[bursts];
        _bursting = new bool[bursts];
    }

    internal int Bursts => _bursting.Length;
    internal bool Busy => _active > 0;

    // Small clones of the item prefab, kept and switched rather than spawned per burst, so a
    // storm never instantiates; they live under the mod's own object.
    internal void Build(GameObject geometry, Transform root)
    {
        _scale = geometry.transform.localScale * ShardScale;
        for (int i = 0; i < _shardObjects.Length; i++)
        {
            GameObject shard = UnityEngine.Object.Instantiate(geometry, root);
            shard.SetActive(false);
            _shardObjects[i] = shard;
            _shards[i] = shard.transform;
        }
    }

    // A landing while every burst is still running shows no effect.
    internal void Land(Vector3 at, float now)
    {
        // First free slot; once every slot is running the landing is dropped.
        int burst = Array.IndexOf(_bursting, false);
        if (burst < 0)
            return;
        _bursting[burst] = true;
        _origins[burst] = at;
        _startedAt[burst] = now;
        _active++;
        // One random turn offset per burst rotates the whole ring.
        double roll = _random.NextDouble();
        int first = burst * ShardsPerBurst;
        for (int j = 0; j < ShardsPerBurst; j++)
        {
            int index = first + j;
            // Shard j sits in its own sixth of the circle, jittered up to 0.6 of that sixth: with
            // roll 0, shard 2 lands between 120 and 156 degrees.
            float angle = (float)((roll + (j + 0.6 * _random.NextDouble()) / ShardsPerBurst)
                * 2.0 * Math.PI);
            float outSpeed = Mathf.Lerp(MinOutSpeed, MaxOutSpeed, (float)_random.NextDouble());
            float upSpeed = Mathf.Lerp(MinUpSpeed, MaxUpSpeed, (float)_random.NextDouble());
            _velocities[index] = new Vector3(Mathf.Cos(angle) * outSpeed,
                upSpeed, Mathf.Sin(angle) * outSpeed);
            var rotation = Quaternion.Euler(
                (float)_random.NextDouble() * 360f,
                (float)_random.NextDouble() * 360f,
                (float)_random.NextDouble() * 360f);
            _shards[index].SetPositionAndRotation(at, rotation);
            // Reset because Tick left the shard shrunk at the end of its last burst.
            _shards[index].localScale = _scale;
            _shardObjects[index].SetActive(true);
        }
    }

    /// <summary>
    /// Expects now on the same clock as the times passed to Land.
    /// </summary>
    internal void Tick(float now)
    {
        for (int b = 0; b < _bursting.Length; b++)
        {
            if (!_bursting[b])
                continue;
            float t = now - _startedAt[b];
            int first = b * ShardsPerBurst;
            // Shards hide and the slot frees on the first tick at or after 0.5 s, not exactly at
            // it.
            if (t >= BurstSeconds)
            {
                for (int j = 0; j < ShardsPerBurst; j++)
                    _shardObjects[first + j].SetActive(false);
                _bursting[b] = false;
                _active--;
                continue;
            }
            // Falls as half g t squared: at t 0.25 s shards sit about 0.31 lower than a straight
            // throw.
            var drop = new Vector3(0f, -0.5f * Gravity * t * t, 0f);
            // Linear shrink: half size at 0.25 s, reaching zero as t reaches 0.5 s.
            Vector3 shape = _scale * (1f - t / BurstSeconds);
            for (int j = 0; j < ShardsPerBurst; j++)
            {
                int index = first + j;
                _shards[index].position = _origins[b] + _velocities[index] * t + drop;
                _shards[index].localScale = shape;
            }
        }
    }
}
