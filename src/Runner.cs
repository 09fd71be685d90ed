using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace BranoVo
{
//cooperative boss brains: a brain is a coroutine that yields how long it's busy. the runner resumes
//it every tick until the clock is up; a yielded coroutine runs nested until it ends. keeps "wait while the platform oscillates"
//and "spawn 3 staggered missiles" readable instead of splitting every step across update calls.
internal class Runner
{
public bool Idle => _stack.Count == 0;
public string Doing => string.Join(" < ",
_stack.Select(e => e.GetType().Name.Split('>')[0].TrimStart('<')));
public void Start(IEnumerator e)
{
_stack.Clear();
if (e != null) _stack.Push(e);
_until = 0;
}
public void Stop() => _stack.Clear();
public void Tick()
{
if (Time.time < _until) return;
for (int guard = 0; _stack.Count > 0 && guard < 64; guard++)
{
IEnumerator it = _stack.Peek();
bool alive;
try { alive = it.MoveNext(); }
catch (Exception e) { BuildSystem.Log.LogError("boss brain: " + e); _stack.Clear(); return; }
if (_stack.Count == 0 || _stack.Peek() != it)
{
if (Time.time < _until) return;
continue;
}
if (!alive) { _stack.Pop(); continue; }
switch (it.Current)
{
case IEnumerator nested: _stack.Push(nested); break;
case float seconds: _until = Time.time + seconds; return;
default: return; //a bare yield is a frame of patience.
}
}
}
private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
private float _until;
}
}
