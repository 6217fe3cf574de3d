using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0162
