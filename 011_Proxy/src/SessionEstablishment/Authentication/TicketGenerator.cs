/*
 * Defines a Ticket that pairs a user with an id, and a generator of random ticket strings. The
 * Ticket setters reject a null user and a null or empty id. NextTicket draws 16 characters from a
 * 65-character alphabet using BouncyCastle's SecureRandom.
 */
using System;
using System.Text;
using Org.BouncyCastle.Security;

namespace Proxy.SessionEstablishment.Authentication
{
	public class Ticket
	{
		private string _id;
		private ModuleBase.BaseUser _user;
		
		public ModuleBase.BaseUser User
		{
			get { return _user; }
			set 
			{
				if(value == null)
					throw new ArgumentNullException("value");

				_user = value;
			}
		}

		public string Id
		{
			get { return _id; }
			set 
			{
				if(string.IsNullOrEmpty(value))
					throw new ArgumentNullException("value");

				_id = value;
			}
		}
	}
	
	public class TicketGenerator : ITicketGenerator
	{
		private readonly SecureRandom _random;

		private const int TICKET_LENGTH = 16;
		private const string VALID_CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._"; 

		public TicketGenerator()
		{
			_random = new SecureRandom();
		}

		public string NextTicket()
		{
			var stringBuilder = new StringBuilder(TICKET_LENGTH);

			for (int i = 0; i < TICKET_LENGTH; i++)
			{
				// Next(n) returns a value from 0 to n-1, so every pick is a valid index into the
				// alphabet.
				stringBuilder.Append(VALID_CHARS[_random.Next(VALID_CHARS.Length)]);
			}

			return stringBuilder.ToString();
		}
	}
}
