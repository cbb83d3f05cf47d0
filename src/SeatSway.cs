/*
 * Swings the object around the local rotation it had at Start, using an independent sine wave per
 * axis timed from the last enable.
 */
using UnityEngine;

public class SeatSway : MonoBehaviour
{
public Vector3  m_Offset;
public Vector3  m_Speed = new Vector3(0.3f, 1f, 0.5f);
public Vector3  m_MaxRotation = new Vector3(30f, 10f, 3f);

Quaternion  m_InitialRotation;
double      m_Starttime;

// Start is called before the first frame update
void Start()
{
    m_InitialRotation = transform.localRotation;
}

private void OnEnable()
{
    m_Starttime = GameUtils.TotalSeconds;
}

void Update()
{
    Vector3     ax = default(Vector3);

    float       t = (float)(GameUtils.TotalSeconds - m_Starttime);
    for (int i = 0; i < 3; ++i)
        ax[i] = Mathf.Sin(t * m_Speed[i] + m_Offset[i]) * m_MaxRotation[i];

    transform.localRotation = m_InitialRotation * Quaternion.Euler(ax);
}
}
