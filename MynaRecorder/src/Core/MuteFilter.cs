/*
 * Zeros each buffer in place while the controller reports the microphone off, which also changes
 * the caller's array; with no controller the data passes through untouched.
 */
using System;
using NAudio.Wave;

namespace MynaRecorder.Core
{
    internal class MuteFilter : MicrophoneDataFilter
    {
        protected override FilterType FType()
        {
            return FilterType.Mute;
        }

        public override void DataAvailable(byte[] buffer, int numBytes, IRecordingController rc)
        {
            if (rc != null && !rc.MicrophoneOn)
            { Array.Clear(buffer, 0, numBytes); }
            Next?.DataAvailable(buffer, numBytes, rc);
        }
    }
}
