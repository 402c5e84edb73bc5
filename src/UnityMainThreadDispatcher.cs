/*
 * Declares a MonoBehaviour component with no members, so attaching it adds nothing.
 */
using System.Collections.Concurrent;
using UnityEngine;

public class UnityMainThreadDispatcher : MonoBehaviour
{
}
