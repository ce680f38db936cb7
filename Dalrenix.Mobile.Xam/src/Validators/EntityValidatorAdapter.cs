/*
 * Implements IEntityValidator with every method throwing NotSupportedException. A subclass
 * overrides only the checks it handles, and a call to any other check fails with an exception
 * instead of returning a result.
 */
using Dalrenix.Contract.Xam;
using System;

namespace Dalrenix.Mobile.Xam.Validators
{
	class EntityValidatorAdapter : IEntityValidator
	{
		public virtual bool ValidateBool(string curValue, out string errorMessage)
		{
			throw new NotSupportedException();
		}

		public virtual bool ValidateValidValue(string curValue, out string errorMessage)
		{
			throw new NotSupportedException();
		}

		public virtual bool ValidateString(string curValue, out string errorMessage)
		{
			throw new NotSupportedException();
		}

		public virtual bool ValidateInteger(string curValue, out string errorMessage)
		{
			throw new NotSupportedException();
		}

		public virtual bool ValidateDecimal(string curValue, out string errorMessage)
		{
			throw new NotSupportedException();
		}

		public virtual bool ValidateDate(string curValue, out string errorMessage)
		{
			throw new NotSupportedException();
		}

		public virtual bool ValidateDateTime(string curValue, out string errorMessage)
		{
			throw new NotSupportedException();
		}

		public virtual bool ValidateWellKnownText(string wellKnownText, out string errorMessage)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The barcode and attachment checks take richer input than the string checks, but they
		/// keep the same rule of throwing until overridden.
		/// </summary>
		public virtual bool ValidateBarcode(Barcode barcode, out string errorMessage)
		{
			throw new NotSupportedException();
		}

		public virtual bool ValidateAttachment(string fileName, bool hasContent, out string errorMessage)
		{
			throw new NotSupportedException();
		}
	}
}
