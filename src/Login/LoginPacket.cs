/*
 * Defines the login message set. Each nested class is one message: its constructor stamps the sup
 * and sub codes and lists its members in the fields array. GetObject maps a sup/sub pair back to a
 * new, empty instance of the matching class. Every class here uses SUP_LOGIN, so the sub code
 * alone tells them apart. Adding a message needs a SUB value, a class that sets it, and a case in
 * GetObject; a class without a case is never produced from incoming codes.
 */
using NetworkLibrary.PacketType;

namespace NetworkLibrary.Login
{
	public class LoginPacket : Packet
	{
		/// <summary>
		/// Sub codes come in adjacent pairs: each PK_CS_ value is even and its PK_SC_ partner is
		/// the next odd value, as with PK_CS_LOGOUT 10 and PK_SC_LOGOUT 11. GetObject compares
		/// these numbers against the integers it is given, so renumbering one entry changes which
		/// class those integers produce.
		/// </summary>
		public enum SUB
		{
			PK_CS_REQ_LOGIN		= 0
			,PK_SC_REQ_LOGIN		= 1
			,PK_CS_REQ_LOGIN_DEVID		= 2
			,PK_SC_REQ_LOGIN_DEVID		= 3
			,PK_CS_REQ_LOGIN_FACEBOOK		= 4
			,PK_SC_REQ_LOGIN_FACEBOOK		= 5
			,PK_CS_REQ_REGISTER_USER		= 6
			,PK_SC_REQ_REGISTER_USER		= 7
			,PK_CS_REQ_REGISTER_FACEBOOK		= 8
			,PK_SC_REQ_REGISTER_FACEBOOK		= 9
			,PK_CS_LOGOUT		= 10
			,PK_SC_LOGOUT		= 11
			,PK_CS_EXIST_FACEBOOK		= 12
			,PK_SC_EXIST_FACEBOOK		= 13
			,PK_CS_MERGE_ID_FACEBOOK		= 14
			,PK_SC_MERGE_ID_FACEBOOK		= 15
			,PK_CS_REQ_FRIENDS_WITH_FACEBOOK		= 16
			,PK_SC_REQ_FRIENDS_WITH_FACEBOOK		= 17
			,PK_CS_REQ_FRIENDS_WITH_FACEBOOK_END		= 18
			,PK_SC_REQ_FRIENDS_WITH_FACEBOOK_END		= 19
		};

		/// <summary>
		/// Only one group code exists, 0, and every message in this file shares it.
		/// </summary>
		public enum SUP
		{
			SUP_LOGIN	= 0
		};

		#region PKS_CS_REQ_LOGIN
		public class PKS_CS_REQ_LOGIN : PKS_PACKET
		{
			public PKS_CS_REQ_LOGIN()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_CS_REQ_LOGIN;
		
				id	= new PString();
				pw	= new PString();
				devid	= new PString();
		
				// fields lists the three members in the order id, pw, devid;
				// PKS_CS_REQ_REGISTER_USER uses the same order.
				fields = new PrimitiveType[3];
				fields[0] = id;
				fields[1] = pw;
				fields[2] = devid;
			}

			// field
			public PString id;
			public PString pw;
			public PString devid;
		};

		#endregion


		#region PKS_SC_REQ_LOGIN
		public class PKS_SC_REQ_LOGIN : PKS_PACKET
		{
			public PKS_SC_REQ_LOGIN()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_SC_REQ_LOGIN;
		
				result	= new PByte();
				guid	= new PGuid();
		
				fields = new PrimitiveType[2];
				fields[0] = result;
				fields[1] = guid;
			}

			// field
			public PByte result;
			public PGuid guid;
		};

		#endregion


		#region PKS_CS_REQ_LOGIN_DEVID
		public class PKS_CS_REQ_LOGIN_DEVID : PKS_PACKET
		{
			public PKS_CS_REQ_LOGIN_DEVID()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_CS_REQ_LOGIN_DEVID;
		
				devid	= new PString();
		
				fields = new PrimitiveType[1];
				fields[0] = devid;
			}

			// field
			public PString devid;
		};

		#endregion


		#region PKS_SC_REQ_LOGIN_DEVID
		public class PKS_SC_REQ_LOGIN_DEVID : PKS_PACKET
		{
			public PKS_SC_REQ_LOGIN_DEVID()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_SC_REQ_LOGIN_DEVID;
		
				id	= new PString();
				result	= new PByte();
				guid	= new PGuid();
		
				// Unlike PKS_SC_REQ_LOGIN and PKS_SC_REQ_REGISTER_USER, this reply puts id first,
				// followed by result and guid.
				fields = new PrimitiveType[3];
				fields[0] = id;
				fields[1] = result;
				fields[2] = guid;
			}

			// field
			public PString id;
			public PByte result;
			public PGuid guid;
		};

		#endregion


		#region PKS_CS_REQ_LOGIN_FACEBOOK
		public class PKS_CS_REQ_LOGIN_FACEBOOK : PKS_PACKET
		{
			public PKS_CS_REQ_LOGIN_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_CS_REQ_LOGIN_FACEBOOK;
		
				facebookid	= new PString();
		
				fields = new PrimitiveType[1];
				fields[0] = facebookid;
			}

			// field
			public PString facebookid;
		};

		#endregion


		#region PKS_SC_REQ_LOGIN_FACEBOOK
		public class PKS_SC_REQ_LOGIN_FACEBOOK : PKS_PACKET
		{
			public PKS_SC_REQ_LOGIN_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_SC_REQ_LOGIN_FACEBOOK;
		
				id	= new PString();
				result	= new PByte();
				guid	= new PGuid();
		
				fields = new PrimitiveType[3];
				fields[0] = id;
				fields[1] = result;
				fields[2] = guid;
			}

			// field
			public PString id;
			public PByte result;
			public PGuid guid;
		};

		#endregion


		#region PKS_CS_REQ_REGISTER_USER
		public class PKS_CS_REQ_REGISTER_USER : PKS_PACKET
		{
			public PKS_CS_REQ_REGISTER_USER()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_CS_REQ_REGISTER_USER;
		
				id	= new PString();
				pw	= new PString();
				devid	= new PString();
		
				fields = new PrimitiveType[3];
				fields[0] = id;
				fields[1] = pw;
				fields[2] = devid;
			}

			// field
			public PString id;
			public PString pw;
			public PString devid;
		};

		#endregion


		#region PKS_SC_REQ_REGISTER_USER
		public class PKS_SC_REQ_REGISTER_USER : PKS_PACKET
		{
			public PKS_SC_REQ_REGISTER_USER()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_SC_REQ_REGISTER_USER;
		
				result	= new PByte();
				guid	= new PGuid();
		
				fields = new PrimitiveType[2];
				fields[0] = result;
				fields[1] = guid;
			}

			// field
			public PByte result;
			public PGuid guid;
		};

		#endregion


		#region PKS_CS_REQ_REGISTER_FACEBOOK
		public class PKS_CS_REQ_REGISTER_FACEBOOK : PKS_PACKET
		{
			public PKS_CS_REQ_REGISTER_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_CS_REQ_REGISTER_FACEBOOK;
		
				id	= new PString();
				facebookid	= new PString();
		
				fields = new PrimitiveType[2];
				fields[0] = id;
				fields[1] = facebookid;
			}

			// field
			public PString id;
			public PString facebookid;
		};

		#endregion


		#region PKS_SC_REQ_REGISTER_FACEBOOK
		public class PKS_SC_REQ_REGISTER_FACEBOOK : PKS_PACKET
		{
			public PKS_SC_REQ_REGISTER_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_SC_REQ_REGISTER_FACEBOOK;
		
				result	= new PByte();
				guid	= new PGuid();
		
				fields = new PrimitiveType[2];
				fields[0] = result;
				fields[1] = guid;
			}

			// field
			public PByte result;
			public PGuid guid;
		};

		#endregion


		#region PKS_CS_LOGOUT
		public class PKS_CS_LOGOUT : PKS_PACKET
		{
			public PKS_CS_LOGOUT()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_CS_LOGOUT;
		
				devid	= new PString();
		
				fields = new PrimitiveType[1];
				fields[0] = devid;
			}

			// field
			public PString devid;
		};

		#endregion


		#region PKS_SC_LOGOUT
		public class PKS_SC_LOGOUT : PKS_PACKET
		{
			/// <summary>
			/// No members and no fields array are assigned here, so this message carries only its
			/// sup and sub codes; PKS_SC_MERGE_ID_FACEBOOK is built the same way.
			/// </summary>
			public PKS_SC_LOGOUT()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_SC_LOGOUT;
		
			}
		};

		#endregion


		#region PKS_CS_EXIST_FACEBOOK
		public class PKS_CS_EXIST_FACEBOOK : PKS_PACKET
		{
			public PKS_CS_EXIST_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_CS_EXIST_FACEBOOK;
		
				facebookid	= new PString();
		
				fields = new PrimitiveType[1];
				fields[0] = facebookid;
			}

			// field
			public PString facebookid;
		};

		#endregion


		#region PKS_SC_EXIST_FACEBOOK
		public class PKS_SC_EXIST_FACEBOOK : PKS_PACKET
		{
			public PKS_SC_EXIST_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_SC_EXIST_FACEBOOK;
		
				exist	= new PByte();
				id	= new PString();
		
				// exist comes before id in fields, the reverse of the login replies, where id
				// leads.
				fields = new PrimitiveType[2];
				fields[0] = exist;
				fields[1] = id;
			}

			// field
			public PByte exist;
			public PString id;
		};

		#endregion


		#region PKS_CS_MERGE_ID_FACEBOOK
		public class PKS_CS_MERGE_ID_FACEBOOK : PKS_PACKET
		{
			public PKS_CS_MERGE_ID_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_CS_MERGE_ID_FACEBOOK;
		
				id_selected	= new PString();
				id_abandon	= new PString();
				facebookid	= new PString();
		
				// The order is id_selected, id_abandon, facebookid. All three are PString, so
				// nothing in their types tells them apart; only their index in fields does.
				fields = new PrimitiveType[3];
				fields[0] = id_selected;
				fields[1] = id_abandon;
				fields[2] = facebookid;
			}

			// field
			public PString id_selected;
			public PString id_abandon;
			public PString facebookid;
		};

		#endregion


		#region PKS_SC_MERGE_ID_FACEBOOK
		public class PKS_SC_MERGE_ID_FACEBOOK : PKS_PACKET
		{
			public PKS_SC_MERGE_ID_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_SC_MERGE_ID_FACEBOOK;
		
			}
		};

		#endregion


		#region PKS_CS_REQ_FRIENDS_WITH_FACEBOOK
		public class PKS_CS_REQ_FRIENDS_WITH_FACEBOOK : PKS_PACKET
		{
			public PKS_CS_REQ_FRIENDS_WITH_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_CS_REQ_FRIENDS_WITH_FACEBOOK;
		
				// All ten facebookids slots are always created and always listed in fields,
				// whatever value num later holds; num is separate from the array length, which is
				// fixed at ten.
				num	= new PByte();
				facebookids	= new PString[10];
				for( int i = 0; i < facebookids.Length; i++ )
			{
				facebookids[i] = new PString();
			}
		
				// Slot 0 is reserved for num, which shifts the array by one: 1 + 10 gives 11
				// entries, and facebookids[3] lands at fields[4].
				fields = new PrimitiveType[1+facebookids.Length];
				fields[0] = num;
			for( int i = 0; i < facebookids.Length; i++ )
			{
				fields[1+i] = facebookids[i];
			}
		
			}

			// field
			public PByte num;
			public PString[] facebookids;
		};

		#endregion


		#region PKS_SC_REQ_FRIENDS_WITH_FACEBOOK
		public class PKS_SC_REQ_FRIENDS_WITH_FACEBOOK : PKS_PACKET
		{
			public PKS_SC_REQ_FRIENDS_WITH_FACEBOOK()
			{
				sup 		= (int)SUP.SUP_LOGIN;
				sub			= (int)SUB.PK_SC_REQ_FRIENDS_WITH_FACEBOOK;
		
				// Two arrays of ten entries each are created the same way. Unlike the request, no
				// count member precedes them, so the layout always has the full twenty slots.
				valid	= new PByte[10];
				for( int i = 0; i < valid.Length; i++ )
			{
				valid[i] = new PByte();
			}
				id	= new PString[10];
				for( int i = 0; i < id.Length; i++ )
			{
				id[i] = new PString();
			}
		
				// All valid entries come first and all id entries follow, not interleaved. With 10
				// + 10 = 20 slots, valid[2] sits at fields[2] and id[2] at fields[12].
				fields = new PrimitiveType[valid.Length+id.Length];
			for( int i = 0; i < valid.Length; i++ )
			{
				fields[i] = valid[i];
			}
			for( int i = 0; i < id.Length; i++ )
			{
				fields[valid.Length+i] = id[i];
			}
		
			}

			// field
			public PByte[] valid;
			public PString[] id;
		};

		#endregion

		/// <summary>
		/// Both codes are cast straight to the enums without range checks, so any integer is
		/// accepted. A sub with no matching case leaves the inner switch and reaches the break; so
		/// does any sup other than 0. For example, supi 0 with subi 13 yields a new
		/// PKS_SC_EXIST_FACEBOOK, while subi 18 or 19 (the _END values) has no case and yields
		/// null.
		/// </summary>
		override public object GetObject( int supi, int subi, int packetVersion )
		{
			SUP sup = (SUP) supi;
			SUB sub	= (SUB) subi;
	
			switch ( sup )
			{
			case SUP.SUP_LOGIN:
				{
					switch( sub )
					{
			case SUB.PK_CS_REQ_LOGIN: return new PKS_CS_REQ_LOGIN();
			case SUB.PK_SC_REQ_LOGIN: return new PKS_SC_REQ_LOGIN();
			case SUB.PK_CS_REQ_LOGIN_DEVID: return new PKS_CS_REQ_LOGIN_DEVID();
			case SUB.PK_SC_REQ_LOGIN_DEVID: return new PKS_SC_REQ_LOGIN_DEVID();
			case SUB.PK_CS_REQ_LOGIN_FACEBOOK: return new PKS_CS_REQ_LOGIN_FACEBOOK();
			case SUB.PK_SC_REQ_LOGIN_FACEBOOK: return new PKS_SC_REQ_LOGIN_FACEBOOK();
			case SUB.PK_CS_REQ_REGISTER_USER: return new PKS_CS_REQ_REGISTER_USER();
			case SUB.PK_SC_REQ_REGISTER_USER: return new PKS_SC_REQ_REGISTER_USER();
			case SUB.PK_CS_REQ_REGISTER_FACEBOOK: return new PKS_CS_REQ_REGISTER_FACEBOOK();
			case SUB.PK_SC_REQ_REGISTER_FACEBOOK: return new PKS_SC_REQ_REGISTER_FACEBOOK();
			case SUB.PK_CS_LOGOUT: return new PKS_CS_LOGOUT();
			case SUB.PK_SC_LOGOUT: return new PKS_SC_LOGOUT();
			case SUB.PK_CS_EXIST_FACEBOOK: return new PKS_CS_EXIST_FACEBOOK();
			case SUB.PK_SC_EXIST_FACEBOOK: return new PKS_SC_EXIST_FACEBOOK();
			case SUB.PK_CS_MERGE_ID_FACEBOOK: return new PKS_CS_MERGE_ID_FACEBOOK();
			case SUB.PK_SC_MERGE_ID_FACEBOOK: return new PKS_SC_MERGE_ID_FACEBOOK();
			case SUB.PK_CS_REQ_FRIENDS_WITH_FACEBOOK: return new PKS_CS_REQ_FRIENDS_WITH_FACEBOOK();
			case SUB.PK_SC_REQ_FRIENDS_WITH_FACEBOOK: return new PKS_SC_REQ_FRIENDS_WITH_FACEBOOK();
					}
				}
				break;
			}

			// This line is reached for an unknown sup or an unmatched sub, so callers get null
			// rather than an exception.
			return null;
	
		}

		// 최신 패킷 클래스는 GetObject의 것과 같다.
		override public object GetLastObject( int supi, int subi )
		{
			return GetObject( supi, subi, PKS_PACKET.GetPacketStructureVersion() );
		}
	}	

}
