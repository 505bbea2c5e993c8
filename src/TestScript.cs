/*
 * Sorts sample pairs by value, highest first, with ties broken by key in ascending order, and logs
 * the first pair. Here b and d both have 10, and b sorts before d, so [b, 10] is logged.
 */
using Overly.Data;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TestScript : MonoBehaviour
{
    List<KeyValuePair<string, int>> choices = new List<KeyValuePair<string, int>>();

    void Start()
    {
        choices.Add(new KeyValuePair<string, int>("a", 1 ));
        choices.Add(new KeyValuePair<string, int>("b", 10));
        choices.Add(new KeyValuePair<string, int>("c", 3 ));
        choices.Add(new KeyValuePair<string, int>("d", 10));
        choices = choices.OrderByDescending(x => x.Value).ThenBy(x => x.Key).ToList();
        Debug.Log(choices[0]);
    }

    // Update is called once per frame
    void Update()
    {

    }
}
