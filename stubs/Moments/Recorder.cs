// Stand-in for Moments (GIF recorder): the recorder holds its state and callbacks; with nothing rendered no frame is captured, so there is nothing to save.
using System;
using UnityEngine;

namespace Moments
{
    public enum RecorderState
    {
        Recording,
        Paused,
        PreProcessing,
    }

    public class Recorder : MonoBehaviour
    {
        public Action<int> OnPreProcessingDone;
        public Action<int, float> OnFileSaveProgress;
        public Action<int, string> OnFileSaved;

        public int m_Width = 320;
        public int m_Height = 200;
        public int m_FramePerSecond = 15;
        public System.Collections.Generic.Queue<RenderTexture> m_Frames = new System.Collections.Generic.Queue<RenderTexture>();

        public RecorderState State { get; private set; } = RecorderState.Paused;
        public float AspectRatio => m_Height == 0 ? 1f : (float)m_Width / m_Height;
        public string SaveFolder { get; set; } = string.Empty;
        public float EstimatedMemoryUse => 0f;
        public int FrameCount => m_Frames.Count;

        public void Setup(bool autoAspect, int width, int height, int fps, float bufferSize, int repeat, int quality) { }

        public void Record() { State = RecorderState.Recording; }
        public void Pause() { State = RecorderState.Paused; }

        public void FlushMemory()
        {
            m_Frames.Clear();
        }

        /// <summary>No frame was captured: nothing is saved and no callback is made.</summary>
        public void Save()
        {
            Save(null);
        }

        public void Save(string filename)
        {
            Debug.LogWarning("Nothing to save. Maybe you forgot to start the recorder?");
        }
    }
}
