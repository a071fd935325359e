// Stand-in for the host test program's script engine: its values, its object pool and an
// expression evaluator for the expressions that the GPIB I/O plug-in's settings hold.
using System;
using System.Collections.Generic;
using Agilent.B1500.DataModels;
using Agilent.B1500.Scripting.Program.ServiceInterface;
using Agilent.B1500.Scripting.ServiceInterface;

namespace Agilent.B1500.Scripting.ServiceInterface
{
	/// <summary>
	/// An object that scripts refer to by its label.
	/// </summary>
	public interface IIdentifiableScriptObject
	{
		string Label { get; }
	}
}

namespace Agilent.B1500.Scripting
{
	/// <summary>
	/// A script value.
	/// </summary>
	public abstract class ScriptDataType
	{
		protected ScriptDataType(object value)
		{
			this.value = value;
		}

		public object DoEvaluation()
		{
			return this.value;
		}

		private readonly object value;
	}

	/// <summary>
	/// A number; it evaluates to an IQualifiedDouble.
	/// </summary>
	public class NumericType : ScriptDataType
	{
		public NumericType(double value) : base(new FullScaleQualifiedDouble(value))
		{
		}
	}

	/// <summary>
	/// A string; it evaluates to the string.
	/// </summary>
	public class StringType : ScriptDataType
	{
		public StringType(string value) : base(value)
		{
		}
	}

	/// <summary>
	/// Vectors of numbers; it evaluates to the collection.
	/// </summary>
	public class VectorDataType : ScriptDataType
	{
		public VectorDataType(QualifiedDoubleVectorCollection value) : base(value)
		{
		}
	}

	/// <summary>
	/// An expression that cannot be read or evaluated.
	/// </summary>
	public class ScriptingException : Exception
	{
		public ScriptingException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Evaluates an expression in a script pool: numbers ("1.5E-3"), strings in single or double
	/// quotes, names of constants and variables, name( x ) calls of functions, unary minus, + - * /
	/// and parentheses. Any error throws ScriptingException.
	/// </summary>
	public class ExpressionParser
	{
		public ScriptDataType Parse(string expression, Program.IdentifiableScriptObjectPool pool)
		{
			this.text = expression;
			this.position = 0;
			this.pool = pool;

			ScriptDataType value = parseSum();
			skipSpaces();
			if (this.position < this.text.Length)
			{
				throw new ScriptingException(@"Unexpected '" + this.text[this.position] + @"' in: " + this.text);
			}
			return value;
		}

		private ScriptDataType parseSum()
		{
			ScriptDataType value = parseProduct();
			while (true)
			{
				if (accept('+'))
				{
					value = new NumericType(number(value) + number(parseProduct()));
				}
				else if (accept('-'))
				{
					value = new NumericType(number(value) - number(parseProduct()));
				}
				else
				{
					return value;
				}
			}
		}

		private ScriptDataType parseProduct()
		{
			ScriptDataType value = parseUnary();
			while (true)
			{
				if (accept('*'))
				{
					value = new NumericType(number(value) * number(parseUnary()));
				}
				else if (accept('/'))
				{
					value = new NumericType(number(value) / number(parseUnary()));
				}
				else
				{
					return value;
				}
			}
		}

		private ScriptDataType parseUnary()
		{
			if (accept('-'))
			{
				return new NumericType(-number(parseUnary()));
			}
			return parsePrimary();
		}

		private ScriptDataType parsePrimary()
		{
			skipSpaces();
			if (accept('('))
			{
				ScriptDataType value = parseSum();
				expect(')');
				return value;
			}
			if (this.position >= this.text.Length)
			{
				throw new ScriptingException(@"Unexpected end of: " + this.text);
			}

			char c = this.text[this.position];
			if (c == '\'' || c == '"')
			{
				int end = this.text.IndexOf(c, this.position + 1);
				if (end < 0)
				{
					throw new ScriptingException(@"Unterminated string in: " + this.text);
				}
				string value = this.text.Substring(this.position + 1, end - this.position - 1);
				this.position = end + 1;
				return new StringType(value);
			}
			if (char.IsDigit(c) || c == '.')
			{
				return new NumericType(parseNumber());
			}
			if (char.IsLetter(c) || c == '_')
			{
				return parseName();
			}
			throw new ScriptingException(@"Unexpected '" + c + @"' in: " + this.text);
		}

		private double parseNumber()
		{
			int start = this.position;
			while (this.position < this.text.Length && (char.IsDigit(this.text[this.position]) || this.text[this.position] == '.'))
			{
				this.position++;
			}
			if (this.position < this.text.Length && char.ToUpperInvariant(this.text[this.position]) == 'E')
			{
				this.position++;
				if (this.position < this.text.Length && (this.text[this.position] == '+' || this.text[this.position] == '-'))
				{
					this.position++;
				}
				while (this.position < this.text.Length && char.IsDigit(this.text[this.position]))
				{
					this.position++;
				}
			}

			double value;
			if (!double.TryParse(this.text.Substring(start, this.position - start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
			{
				throw new ScriptingException(@"Invalid number in: " + this.text);
			}
			return value;
		}

		private ScriptDataType parseName()
		{
			int start = this.position;
			while (this.position < this.text.Length && (char.IsLetterOrDigit(this.text[this.position]) || this.text[this.position] == '_'))
			{
				this.position++;
			}
			string name = this.text.Substring(start, this.position - start);
			IIdentifiableScriptObject found = (this.pool != null) ? this.pool.QueryObject(name) : null;

			if (accept('('))
			{
				Program.Function function = found as Program.Function;
				if (function == null)
				{
					throw new ScriptingException(@"Unknown function: " + name);
				}
				double argument = number(parseSum());
				expect(')');
				return new NumericType(function.Call(argument));
			}
			if (found is Program.NamedValue)
			{
				return ((Program.NamedValue)found).Data;
			}
			throw new ScriptingException(@"Unknown name: " + name);
		}

		private static double number(ScriptDataType value)
		{
			IQualifiedDouble number = value.DoEvaluation() as IQualifiedDouble;
			if (number == null)
			{
				throw new ScriptingException(@"A number is expected.");
			}
			return number.Value;
		}

		private bool accept(char c)
		{
			skipSpaces();
			if (this.position < this.text.Length && this.text[this.position] == c)
			{
				this.position++;
				return true;
			}
			return false;
		}

		private void expect(char c)
		{
			if (!accept(c))
			{
				throw new ScriptingException(@"'" + c + @"' is expected in: " + this.text);
			}
		}

		private void skipSpaces()
		{
			while (this.position < this.text.Length && char.IsWhiteSpace(this.text[this.position]))
			{
				this.position++;
			}
		}

		private string text;
		private int position;
		private Program.IdentifiableScriptObjectPool pool;
	}
}

namespace Agilent.B1500.Scripting.Program.ServiceInterface
{
	/// <summary>
	/// A function that expressions can call.
	/// </summary>
	public interface IFunction : IIdentifiableScriptObject
	{
	}

	/// <summary>
	/// How a plug-in asks the host for its script pool outside a run.
	/// </summary>
	public delegate Program.IdentifiableScriptObjectPool GetExternalScriptObjectPoolCallBack();
}

namespace Agilent.B1500.Scripting.Program
{
	/// <summary>
	/// The script objects of one scope, with the scope around it as Parent.
	/// </summary>
	public class IdentifiableScriptObjectPool
	{
		public IdentifiableScriptObjectPool() : this(null)
		{
		}

		public IdentifiableScriptObjectPool(IdentifiableScriptObjectPool parent)
		{
			this.parent = parent;
		}

		public IdentifiableScriptObjectPool Parent
		{
			get { return this.parent; }
		}

		/// <summary>
		/// This scope's objects.
		/// </summary>
		public IIdentifiableScriptObject[] Pool
		{
			get { return this.objects.ToArray(); }
		}

		public void Add(IIdentifiableScriptObject scriptObject)
		{
			this.objects.Add(scriptObject);
		}

		/// <summary>
		/// The object with the label, in this scope first and then in the parents; null when none.
		/// </summary>
		public IIdentifiableScriptObject QueryObject(string label)
		{
			for (IdentifiableScriptObjectPool pool = this; pool != null; pool = pool.parent)
			{
				foreach (IIdentifiableScriptObject scriptObject in pool.objects)
				{
					if (scriptObject.Label == label)
					{
						return scriptObject;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// This scope's objects of the type, in a pool whose Parent is the parent filtered the
		/// same way.
		/// </summary>
		public IdentifiableScriptObjectPool QueryObjectsByIDType(Type objectType)
		{
			return filter(delegate(IIdentifiableScriptObject o) { return objectType.IsInstanceOfType(o); });
		}

		/// <summary>
		/// As QueryObjectsByIDType, keeping only the variables and constants whose value is of
		/// dataType.
		/// </summary>
		public IdentifiableScriptObjectPool QueryObjectsByIDAndTypedEvaluationType(Type objectType, Type dataType)
		{
			return filter(delegate(IIdentifiableScriptObject o)
			{
				return objectType.IsInstanceOfType(o) && o is NamedValue && dataType.IsInstanceOfType(((NamedValue)o).Data);
			});
		}

		private IdentifiableScriptObjectPool filter(Predicate<IIdentifiableScriptObject> match)
		{
			IdentifiableScriptObjectPool result = new IdentifiableScriptObjectPool((this.parent != null) ? this.parent.filter(match) : null);
			result.objects.AddRange(this.objects.FindAll(match));
			return result;
		}

		private readonly IdentifiableScriptObjectPool parent;
		private readonly List<IIdentifiableScriptObject> objects = new List<IIdentifiableScriptObject>();
	}

	/// <summary>
	/// A script object that holds a value: a Variable or a Constant.
	/// </summary>
	public abstract class NamedValue : IIdentifiableScriptObject
	{
		protected NamedValue(string label, ScriptDataType data)
		{
			this.label = label;
			this.data = data;
		}

		public string Label
		{
			get { return this.label; }
		}

		public ScriptDataType Data
		{
			get { return this.data; }
		}

		public object DoEvaluation()
		{
			return this.data.DoEvaluation();
		}

		private readonly string label;
		protected ScriptDataType data;
	}

	/// <summary>
	/// A named value that scripts and plug-ins can change.
	/// </summary>
	public class Variable : NamedValue
	{
		public Variable(string label, ScriptDataType data) : base(label, data)
		{
		}

		public void Assign(ScriptDataType data)
		{
			this.data = data;
		}
	}

	/// <summary>
	/// A named value that cannot be changed.
	/// </summary>
	public class Constant : NamedValue
	{
		public Constant(string label, ScriptDataType data) : base(label, data)
		{
		}
	}

	/// <summary>
	/// A function of one number that expressions can call as name( x ).
	/// </summary>
	public class Function : IFunction
	{
		public Function(string label, Func<double, double> body)
		{
			this.label = label;
			this.body = body;
		}

		public string Label
		{
			get { return this.label; }
		}

		public double Call(double argument)
		{
			return this.body(argument);
		}

		private readonly string label;
		private readonly Func<double, double> body;
	}
}
