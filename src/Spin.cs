using UnityEngine;

/// Turns a whole object around its own axis.
public class Spin : MonoBehaviour
{
    public Vector3 axis = Vector3.up;
    public float speed = 180f;

    void Update()
    {
        // Speed is degrees per second around an axis in local space.
        transform.Rotate(axis, speed * Time.deltaTime, Space.Self);
    }
}
