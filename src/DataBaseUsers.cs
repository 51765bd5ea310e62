/*
 * Holds a pair of database account names, one admin and one user.
 */
using System;


namespace SCHEMA.ST4.Index.Core
{
	public struct DataBaseUsers
	{
        public string Admin;
        public string User;

        public DataBaseUsers(string admin, string user)
        {
            Admin = admin;
            User = user;
        }
    }
}
