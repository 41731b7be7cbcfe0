using System;
using System.Reflection.Emit;

// Runs a few IL instructions on values given in the order they were pushed.
var evaluator = new ArithmeticEvaluator();
Console.WriteLine($"sub 7 2        -> {evaluator.Evaluate(OpCodes.Sub, 7, 2)}");
Console.WriteLine($"div.un -2 2    -> {evaluator.Evaluate(OpCodes.Div_Un, -2, 2)}");
Console.WriteLine($"shl 1 33       -> {evaluator.Evaluate(OpCodes.Shl, 1, 33)}");
Console.WriteLine($"clt 2.5 3      -> {evaluator.Evaluate(OpCodes.Clt, 2.5, 3)}");
Console.WriteLine($"conv.i1 300    -> {evaluator.Evaluate(OpCodes.Conv_I1, 300)}");
try
{
    evaluator.Evaluate(OpCodes.Mul_Ovf, int.MaxValue, 2);
}
catch (OverflowException)
{
    Console.WriteLine("mul.ovf max 2  -> OverflowException");
}
