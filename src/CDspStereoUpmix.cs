using UnityEngine;

/// <summary>
/// Audio filter on the music and fade sources when the speaker mode is Quad or wider: the stereo
/// music arrives in the front left/right channels and is spread to the rear (and side) speakers, with
/// the centre speaker fed the mid signal. Unity's channel order is FL, FR, then C, LFE (5.1 and 7.1),
/// then RL, RR, then SL, SR (7.1); Surround (5 channels) is FL, FR, C, RL, RR. The LFE is left alone.
/// </summary>
public class CDspStereoUpmix : MonoBehaviour
{
    // About -3 dB for the rear and side copies, -6 dB for the centre.
    private const float RearGain = 0.7071f;
    private const float CenterGain = 0.5f;

    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (channels < 4)
        {
            return;
        }
        int center = -1;
        int rear = 2;
        int side = -1;
        if (channels == 5)
        {
            center = 2;
            rear = 3;
        }
        else if (channels >= 6)
        {
            center = 2;
            rear = 4;
            if (channels >= 8)
            {
                side = 6;
            }
        }
        for (int i = 0; i + channels <= data.Length; i += channels)
        {
            float left = data[i];
            float right = data[i + 1];
            data[i + rear] = left * RearGain;
            data[i + rear + 1] = right * RearGain;
            if (side >= 0)
            {
                data[i + side] = left * RearGain;
                data[i + side + 1] = right * RearGain;
            }
            if (center >= 0)
            {
                data[i + center] = (left + right) * 0.5f * CenterGain;
            }
        }
    }
}
