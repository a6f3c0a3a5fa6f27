using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using vellefen;

namespace vellefen;

public class CellTracker
{
    private int _nextTrackId = 1;
    private List<Track> _tracks = new();
    /// <summary>
    /// Pixel radius for matching a track to a detection. It is replaced adaptively once enough
    /// Active moves have been seen.
    /// </summary>
    private float _maxConnectionDistance = 50.0f;
    private const int HOLDING_FRAME_COUNT = 5; // Minimum frames to hold a track
    private const int MAX_GAP_FRAMES = 3;      // Max missed frames before termination
    private const int MIN_DETECTIONS_FOR_ACTIVE = 3; // Detections needed to transition from Starting to Active
    
    // Track overall movement stats to dynamically adjust if needed
    private double _totalMovement = 0;
    private long _movementCounts = 0;
    
    public List<Track> Tracks => _tracks;
    
    public void Update(List<Point> detections, int frameIndex)
    {
        // 1. Association Step
        var activeTracks = _tracks.Where(t => t.State != TrackState.Ended).ToList();
        int numTracks = activeTracks.Count;
        int numDetections = detections.Count;
        
        // Initialize cost matrix (distances)
        // using float for efficiency
        float[,] costMatrix = new float[numTracks, numDetections];
        
        // Calculate distances
        for (int i = 0; i < numTracks; i++)
        {
            for (int j = 0; j < numDetections; j++)
            {
                // Use distance from track's last known position
                double dist = activeTracks[i].LastPosition.DistanceTo(detections[j]);
                costMatrix[i, j] = (float)dist;
            }
        }
        
        // Greedy nearest-neighbor assignment, 1-to-1 between tracks and detections
        
        int[] trackAssignments = new int[numTracks]; // detectionIndex or -1 if none
        bool[] detectionTaken = new bool[numDetections];
        
        for(int k=0; k<numTracks; k++) trackAssignments[k] = -1;
        
        // Prepare candidate pairs: (trackRowIndex, detectionColIndex, distance)
        var candidatePairs = new List<(int i, int j, float dist)>();
        for(int i=0; i<numTracks; i++)
        {
            for(int j=0; j<numDetections; j++)
            {
                float dist = costMatrix[i, j];
                // Pairs beyond the radius are never matched, so their detections start new tracks.
                if(dist <= _maxConnectionDistance)
                {
                    candidatePairs.Add((i, j, dist));
                }
            }
        }
        
        // Sort pairs by distance to match closest first
        candidatePairs.Sort((a, b) => a.dist.CompareTo(b.dist));
        
        // Greedily assign best matches
        bool[] tracksMatched = new bool[numTracks];
        
        foreach(var pair in candidatePairs)
        {
            if(!tracksMatched[pair.i] && !detectionTaken[pair.j])
            {
                trackAssignments[pair.i] = pair.j;
                tracksMatched[pair.i] = true;
                detectionTaken[pair.j] = true;
            }
        }
        
        // 2. Update Tracks
        for (int i = 0; i < numTracks; i++)
        {
            int detIndex = trackAssignments[i];
            
            if (detIndex != -1)
            {
                // Update existing track
                Track track = activeTracks[i];
                Point pos = detections[detIndex];
                
                // Track movement analysis for parameter tuning
                if (track.State == TrackState.Active) 
                {
                    double moveDist = track.LastPosition.DistanceTo(pos);
                    _totalMovement += moveDist;
                    _movementCounts++;
                    
                    // Adaptive max distance: use a safe multiple of average movement
                    // But don't let it grow infinitely or be too small if movement is static
                    if (_movementCounts > 10)
                    {
                         // The radius becomes twice the mean step, never below 30 px. For example,
                         // a mean of 20 px gives 40 px and a mean of 10 px gives 30 px. It can
                         // also shrink below the initial 50.
                         _maxConnectionDistance = (float)Math.Max(30.0, (_totalMovement / _movementCounts) * 2.0);
                    }
                }
                
                track.AddDetection(pos, frameIndex);
            }
            else
            {
                // No detection found -> Increment gap
                activeTracks[i].IncrementGap();
            }
        }
        
        // 3. Create New Tracks for unmatched detections
        for (int j = 0; j < numDetections; j++)
        {
            // Every unmatched detection starts a track, including those out of range of any
            // existing track.
            if (!detectionTaken[j])
            {
                // Birth of new track
                Track newTrack = new Track(_nextTrackId++, detections[j], frameIndex);
                _tracks.Add(newTrack);
            }
        }
        
        // 4. Lifecycle Management (State Transitions)
        foreach (var track in _tracks)
        {
            // Ended tracks stay in the list for metrics but are never aged or matched again.
            if (track.State == TrackState.Ended) continue;
            
            // Age all tracks that are not ended
            track.IncrementAge();
            
            // Check for transitions
            if (track.State == TrackState.Starting)
            {
                // If held for HOLDING_FRAME_COUNT -> Active
                if (track.Age >= HOLDING_FRAME_COUNT)
                {
                    // A track reaching HOLDING_FRAME_COUNT without enough detections is ended and
                    // never becomes Active.
                    if (track.TotalDetections >= MIN_DETECTIONS_FOR_ACTIVE)
                    {
                        track.State = TrackState.Active;
                    }
                    else
                    {
                        // Failed to prove it's a real cell
                        track.State = TrackState.Ended;
                    }
                }
            }
            else if (track.State == TrackState.Active)
            {
                // If gap > MAX_GAP_FRAMES -> Ended
                if (track.MissedFrames > MAX_GAP_FRAMES)
                {
                    track.State = TrackState.Ended;
                }
            }
        }
    }
}
