/*
 * Header layout with signature, version, two private unknown words, and positions of the string
 * and resource tables.
 */
using System;

namespace KrKrSceneManager
	{
	internal struct PSBHeader
		{
		// Variables
		internal uint Signature;

		internal uint Version;

		private uint Unk;

		private uint Unk2;

		internal uint StrOffPos;

		internal uint StrDataPos;

		internal uint ResOffPos;

		internal uint ResLenPos;

		internal uint ResDataPos;

		internal uint ResIndexTree;
		}
	}
