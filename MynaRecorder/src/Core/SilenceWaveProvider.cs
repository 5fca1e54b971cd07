/*
 * Supplies endless silence in a given format: each Read zero-fills the requested range and reports
 * all of it as read, so the stream never ends.
 */
using NAudio.Wave;
using System;

namespace MynaRecorder.Core
{
  class SilenceWaveProvider : NAudio.Wave.IWaveProvider
  {
     WaveFormat _wf;
     public SilenceWaveProvider(WaveFormat wf) { _wf = wf; }
     NAudio.Wave.WaveFormat NAudio.Wave.IWaveProvider.WaveFormat {  get {   return _wf; } }

     public int Read(byte[] buffer, int offset, int count)
     {
      Array.Clear(buffer, offset, count);
      return count;
     }

    }
}
