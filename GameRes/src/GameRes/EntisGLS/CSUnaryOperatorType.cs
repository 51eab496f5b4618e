/*
 * Unary operator kinds, including prefix and postfix increment and decrement; csuotMax is 8.
 */
namespace GameRes.EntisGLS
	{
	internal enum CSUnaryOperatorType
		{
		csuotPlus,
		csuotNegate,
		csuotBitNot,
		csuotLogicalNot,
		csuotIncrement,
		csuotDecrement,
		csuotIncrementAfter,
		csuotDecrementAfter,
		csuotMax
		}
	}
